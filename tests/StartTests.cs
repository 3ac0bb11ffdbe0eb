/*
 * Drives the whole start path through CreateMainForm and the form's lists, and checks
 * TypeConvert's quoting directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

using Gimped.DataTypeConversion;

namespace Gimped.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The sample's connection string names its database relative to the project's root.
        /// </summary>
        internal static void UseProjectRoot()
        {
            // Moves four directories up from the test binary's directory.
            Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        }

        [Fact]
        public void MainFormFillsListsAndCheckingNarrowsTheGrid()
        {
            string strError;
            UseProjectRoot();
            MainForm objForm = Program.CreateMainForm("sample/sample.xml", out strError);
            Assert.True(objForm != null, strError);

            Assert.Equal(2, objForm.OptionLists.Count);
            // Item 0 of each list is Select All, so the makers start at index 1.
            Assert.Equal(new object[] { "Select All", "Acme", "O'Brien Tools", "Zenith" }, objForm.OptionLists[0].Items.Cast<object>());
            Assert.True(objForm.OptionLists[0].GetItemChecked(0));
            Assert.Equal(5, ((System.Data.DataTable)objForm.ResultsGrid.DataSource).Rows.Count);

            // SetItemChecked raises ItemCheck, so the form's handler runs Update and the refill
            // before this call returns; index 2 is the second maker.
            objForm.OptionLists[0].SetItemChecked(2, true);

            Assert.Equal(2, ((System.Data.DataTable)objForm.ResultsGrid.DataSource).Rows.Count);
            Assert.True(objForm.OptionLists[0].GetItemChecked(2));
            // The refill unchecks Select All once a maker is selected.
            Assert.False(objForm.OptionLists[0].GetItemChecked(0));
            Assert.Equal(new object[] { "Select All", "8", "12.5" }, objForm.OptionLists[1].Items.Cast<object>());
            objForm.Close();
        }

        [Fact]
        public void TypeConvertQuotesTextAndLeavesNumbersBare()
        {
            Assert.Equal("'O''Brien'", TypeConvert.Convert("O'Brien", "text"));
            // An empty type is not numeric, so the value is quoted.
            Assert.Equal("'O''Brien'", TypeConvert.Convert("O'Brien", ""));
            Assert.Equal("12.5", TypeConvert.Convert("12.5", "decimal"));
        }
    }
}
