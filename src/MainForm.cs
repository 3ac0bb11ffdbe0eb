using System.Collections.Generic;
using System.Windows.Forms;

using Gimped.Settings;
using Gimped.ConnectionEngine;
using Gimped.DatabaseEngine;

namespace Gimped
{
    /// <summary>
    /// Shows one checked list per option, in OrderedOptions order, above a grid of the results.
    /// </summary>
    public class MainForm : Form
    {
        #region declarations

        private GimpedSettings _Settings;
        private DBaseConn _Connection;
        private DBEngine _Engine;
        private bool blnRefilling;

        /// <summary>
        /// The list at index i shows OrderedOptions[i], so its index is the one Update takes.
        /// </summary>
        public List<CheckedListBox> OptionLists = new List<CheckedListBox>();
        public DataGridView ResultsGrid = new DataGridView();

        #endregion

        public MainForm(GimpedSettings objSettings, DBaseConn objConnection, DBEngine objEngine)
        {
            FlowLayoutPanel objPanel = new FlowLayoutPanel();

            _Settings = objSettings;
            _Connection = objConnection;
            _Engine = objEngine;

            Text = "Gimped";
            Width = 800;
            Height = 600;

            ResultsGrid.Dock = DockStyle.Fill;
            ResultsGrid.ReadOnly = true;
            ResultsGrid.AllowUserToAddRows = false;
            ResultsGrid.DataSource = _Settings.Results;
            Controls.Add(ResultsGrid);

            objPanel.Dock = DockStyle.Top;
            objPanel.Height = 220;
            foreach (Option objOption in _Settings.OrderedOptions)
            {
                GroupBox objBox = new GroupBox();
                CheckedListBox objList = new CheckedListBox();
                objBox.Text = objOption.Input.Title;
                objBox.Width = 220;
                objBox.Height = 200;
                objList.Dock = DockStyle.Fill;
                objList.CheckOnClick = true;
                objList.ItemCheck += OptionList_ItemCheck;
                objBox.Controls.Add(objList);
                objPanel.Controls.Add(objBox);
                OptionLists.Add(objList);
            }
            Controls.Add(objPanel);

            FillLists();
            FormClosed += delegate { _Connection.Disconnect(); };
        }

        /// <summary>
        /// Refills every list from its ShownItems, checking the SelectedItems; "Select All" is checked
        /// while nothing is selected.
        /// </summary>
        private void FillLists()
        {
            blnRefilling = true;
            for (int i = 0; i < OptionLists.Count; i++)
            {
                Option objOption = _Settings.OrderedOptions[i];
                OptionLists[i].Items.Clear();
                OptionLists[i].Items.Add("Select All", objOption.SelectedItems.Count == 0);
                foreach (string strItem in objOption.ShownItems) OptionLists[i].Items.Add(strItem, objOption.SelectedItems.Contains(strItem));
            }
            blnRefilling = false;
        }

        /// <summary>
        /// ItemCheck fires before the check changes, and again for every check that FillLists sets,
        /// which blnRefilling keeps out of Update.
        /// </summary>
        private void OptionList_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            CheckedListBox objList = (CheckedListBox)sender;

            if (blnRefilling) return;

            // DataTableFill appends, so the old results go first.
            _Settings.Results.Clear();
            if (!_Engine.Update(OptionLists.IndexOf(objList), objList.Items[e.Index].ToString(), e.NewValue == CheckState.Checked))
            {
                MessageBox.Show(_Engine.ErrorDesc);
            }
            FillLists();
            // The list applies NewValue to e.Index once this handler returns, so it must agree with
            // the refill.
            e.NewValue = e.Index < objList.Items.Count ? objList.GetItemCheckState(e.Index) : e.CurrentValue;
        }
    }
}
