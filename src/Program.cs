using System;
using System.Windows.Forms;

using Gimped.Settings;
using Gimped.XMLEngine;
using Gimped.ConnectionEngine;
using Gimped.DatabaseEngine;

namespace Gimped
{
    /// <summary>
    /// Starts the browser on the configuration file named by the first command-line argument.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string strError;
            MainForm objForm;

            Application.EnableVisualStyles();
            objForm = CreateMainForm(args.Length > 0 ? args[0] : "", out strError);
            if (objForm == null)
            {
                MessageBox.Show(strError);
                return;
            }
            Application.Run(objForm);
        }

        /// <summary>
        /// Opens, validates and reads the configuration, connects and fills the lists and results.
        /// Returns null with the failing object's ErrorDesc in strError.
        /// </summary>
        public static MainForm CreateMainForm(string strPath, out string strError)
        {
            XMLParser objParser = new XMLParser();
            DBaseConn objConnection = new DBaseConn();
            DBEngine objEngine = new DBEngine();
            GimpedSettings objSettings;

            strError = null;
            if (!objParser.Open(strPath) || !objParser.ValidateXml(strPath) || !objParser.Read())
            {
                strError = objParser.ErrorDesc;
                return null;
            }
            objSettings = objParser.Settings;
            if (!objConnection.Connect(ref objSettings))
            {
                strError = objConnection.ErrorDesc;
                return null;
            }
            if (!objEngine.Initialize(ref objSettings))
            {
                strError = objEngine.ErrorDesc;
                objConnection.Disconnect();
                return null;
            }
            return new MainForm(objSettings, objConnection, objEngine);
        }
    }
}
