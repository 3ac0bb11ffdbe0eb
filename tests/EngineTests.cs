/*
 * Checks the configuration reader, the connection and the query engine through their return
 * values, ErrorDesc texts and the Settings they fill. The helpers reuse one order: read a file,
 * connect, then initialize, and each test asserts on OrderedOptions, ShownItems, SelectedItems or
 * the rows of Results. Bad inputs are string replacements on the sample's text written to a
 * temporary file, so each variant differs from the sample in one spot.
 */
using System.IO;
using System.Linq;
using Xunit;

using Gimped.Settings;
using Gimped.XMLEngine;
using Gimped.ConnectionEngine;
using Gimped.DatabaseEngine;

namespace Gimped.Tests
{
    /// <summary>
    /// Runs the engines as the start joins them: XMLParser, then DBaseConn, then DBEngine, on the
    /// sample configuration or on variants of its text.
    /// </summary>
    public class EngineTests
    {
        private static string SampleText()
        {
            // Sets the working directory first, so the relative sample path and the database path
            // inside it both resolve.
            StartTests.UseProjectRoot();
            return File.ReadAllText("sample/sample.xml");
        }

        private static string WriteConfig(string strXml)
        {
            // GetTempFileName gives a fresh file on each call, so several variants in one test
            // never overwrite each other.
            string strPath = Path.GetTempFileName();
            File.WriteAllText(strPath, strXml);
            return strPath;
        }

        private static XMLParser Read(string strPath)
        {
            XMLParser objParser = new XMLParser();
            // Runs Open then Read only, without ValidateXml; on failure the assertion message
            // carries ErrorDesc.
            Assert.True(objParser.Open(strPath) && objParser.Read(), objParser.ErrorDesc);
            return objParser;
        }

        private static DBEngine Initialize(GimpedSettings objSettings, DBaseConn objConnection)
        {
            DBEngine objEngine = new DBEngine();
            // Connect must succeed before Initialize, the same order CreateMainForm uses; both
            // take the settings by ref.
            Assert.True(objConnection.Connect(ref objSettings), objConnection.ErrorDesc);
            Assert.True(objEngine.Initialize(ref objSettings), objEngine.ErrorDesc);
            return objEngine;
        }

        private static string[] Column(GimpedSettings objSettings, int intColumn)
        {
            // Reads one column from every row of Results as text; in these tests column 0 yields
            // product names such as Wrench and Pliers.
            return objSettings.Results.Rows.Cast<System.Data.DataRow>().Select(objRow => objRow[intColumn].ToString()).ToArray();
        }

        [Fact]
        public void ReadSampleGivesOptionsRelationsAndSelectFields()
        {
            StartTests.UseProjectRoot();
            GimpedSettings objSettings = Read("sample/sample.xml").Settings;

            // OrderedOptions is the order that both the form's lists and Update's index follow.
            Assert.Equal(new[] { "Maker", "Price" }, objSettings.OrderedOptions.Select(objOption => objOption.Input.Title));
            Assert.Equal("maker_id", objSettings.Tables["makers"].Columns["maker_id"].Title);
            Assert.Equal("decimal", objSettings.Tables["products"].Columns["product_price"].Type);
            Option objPrice = objSettings.Options["price"];
            Assert.Equal(new[] { "Join", "Constraint" }, objPrice.Relations.Select(objRelation => objRelation.Type.ToString()));
            // The constraint's WithOpt is the very Option stored under "maker", checked with
            // Assert.Same rather than by equal values.
            Assert.Same(objSettings.Options["maker"], objPrice.Relations[1].WithOpt);
            // Two select fields share the name "name", so names in SelectFields are not unique.
            Assert.Equal(new[] { "name", "name", "price" }, objSettings.SelectFields.Select(objColumn => objColumn.Name));
            Assert.Equal(new[] { "Join", "Constraint", "Constraint" }, objSettings.SelectRelations.Select(objRelation => objRelation.Type.ToString()));
        }

        [Fact]
        public void ReadAndValidateRefuseBadFiles()
        {
            XMLParser objParser = new XMLParser();
            string strSample = SampleText();

            Assert.False(objParser.Open("sample/nosuch.xml"));
            Assert.Equal("Input file doesn't exist", objParser.ErrorDesc);

            // An option naming an unknown input still opens, but Read fails and quotes the bad
            // name in ErrorDesc.
            string strPath = WriteConfig(strSample.Replace("<option input=\"maker_name\"", "<option input=\"nosuch\""));
            Assert.True(objParser.Open(strPath));
            Assert.False(objParser.Read());
            Assert.Contains("\"nosuch\"", objParser.ErrorDesc);

            // Inserts an extra column with an empty alias after the decimal column; Read refuses
            // it with a fixed message.
            Assert.True(objParser.Open(WriteConfig(strSample.Replace("<type>decimal</type></column>", "<type>decimal</type></column><column source=\"id\" alias=\"\"/>"))));
            Assert.False(objParser.Read());
            Assert.Equal("Blank column alias", objParser.ErrorDesc);

            Assert.True(objParser.ValidateXml("sample/sample.xml"), objParser.ErrorDesc);
            // Schema validation, not Read, catches a field element without its input attribute.
            Assert.False(objParser.ValidateXml(WriteConfig(strSample.Replace("<field input=\"product_name\"/>", "<field/>"))));
            Assert.Contains("input", objParser.ErrorDesc);
        }

        [Fact]
        public void ConnectRefusesTwoSourcesAndABadConnectionString()
        {
            string strSample = SampleText();
            string strSource = "<source name=\"shop\" connstring=\"Driver=SQLite3;Database=sample/sample.db\"/>";
            DBaseConn objConnection = new DBaseConn();

            // Appends a copy of the source renamed "other", so the file lists two sources; Read
            // accepts it and only Connect refuses.
            GimpedSettings objSettings = Read(WriteConfig(strSample.Replace(strSource, strSource + strSource.Replace("\"shop\"", "\"other\"")))).Settings;
            Assert.False(objConnection.Connect(ref objSettings));
            Assert.StartsWith("Only one database source allowed", objConnection.ErrorDesc);

            // An unknown driver also fails in Connect; only a non-empty message is checked.
            objSettings = Read(WriteConfig(strSample.Replace("Driver=SQLite3", "Driver=NoSuchDriver"))).Settings;
            Assert.False(objConnection.Connect(ref objSettings));
            Assert.False(string.IsNullOrEmpty(objConnection.ErrorDesc));

            objSettings = Read("sample/sample.xml").Settings;
            Assert.True(objConnection.Connect(ref objSettings), objConnection.ErrorDesc);
            Assert.Equal(System.Data.ConnectionState.Open, objSettings.DataSources["shop"].Connection.State);
            objConnection.Disconnect();
            Assert.Equal(System.Data.ConnectionState.Closed, objSettings.DataSources["shop"].Connection.State);
        }

        [Fact]
        public void UpdateNarrowsAndSelectAllWidens()
        {
            StartTests.UseProjectRoot();
            GimpedSettings objSettings = Read("sample/sample.xml").Settings;
            DBaseConn objConnection = new DBaseConn();
            DBEngine objEngine = Initialize(objSettings, objConnection);
            Assert.Equal(new[] { "Acme", "O'Brien Tools", "Zenith" }, objSettings.Options["maker"].ShownItems);
            // Initialize already shows every maker and fills Results with all five rows before any
            // check.
            Assert.Equal(5, objSettings.Results.Rows.Count);

            // Results is cleared before each Update, as the form's handler does, so the asserted
            // rows are only the new ones.
            objSettings.Results.Clear();
            Assert.True(objEngine.Update(0, "O'Brien Tools", true), objEngine.ErrorDesc);
            Assert.Equal(new[] { "Wrench", "Pliers" }, Column(objSettings, 0));
            // Selecting a maker narrows the price option to the prices of that maker's products.
            Assert.Equal(new[] { "8", "12.5" }, objSettings.Options["price"].ShownItems);

            objSettings.Results.Clear();
            // Index 1 is the price option; its selection combines with the maker selection,
            // leaving one row.
            Assert.True(objEngine.Update(1, "12.5", true), objEngine.ErrorDesc);
            Assert.Equal(new[] { "Pliers" }, Column(objSettings, 0));

            objSettings.Results.Clear();
            // Select All on the maker list empties its selection, so only the 12.5 price choice
            // still narrows: two rows, and every price is shown again.
            Assert.True(objEngine.Update(0, "Select All", true), objEngine.ErrorDesc);
            Assert.Empty(objSettings.Options["maker"].SelectedItems);
            Assert.Equal(new[] { "Hammer", "Pliers" }, Column(objSettings, 0));
            Assert.Equal(new[] { "8", "12.5", "20", "45" }, objSettings.Options["price"].ShownItems);

            // DataTableFill can run any SQL on a connection; a failing query returns false with
            // the database's message in ErrorDesc.
            Assert.False(objEngine.DataTableFill(objSettings.DataSources["shop"].Connection, "SELECT name FROM nowhere;"));
            Assert.Contains("no such table", objEngine.ErrorDesc);
            objConnection.Disconnect();
        }

        [Fact]
        public void OneTableConstraintWithoutJoinNarrows()
        {
            string strSample = SampleText();
            // Keeps the sample's text before the gimped element and replaces the rest with one
            // table and no join, where the name option is constrained by the price option.
            string strXml = strSample.Substring(0, strSample.IndexOf("<gimped>")) + @"<gimped>
  <connections><source name=""shop"" connstring=""Driver=SQLite3;Database=sample/sample.db""/></connections>
  <databases><database source=""shop""><table source=""products"">
    <column source=""name"" alias=""product_name""/>
    <column source=""price"" alias=""product_price""><type>decimal</type></column>
  </table></database></databases>
  <browser>
    <option input=""product_price"" alias=""price""/>
    <option input=""product_name"" alias=""name""><constrain set=""product_price"" with=""price""/></option>
  </browser>
  <select><field input=""product_name""/><constrain set=""product_price"" with=""price""/></select>
</gimped>";
            GimpedSettings objSettings = Read(WriteConfig(strXml)).Settings;
            DBaseConn objConnection = new DBaseConn();
            DBEngine objEngine = Initialize(objSettings, objConnection);

            objSettings.Results.Clear();
            // Here index 0 is the price option, the first one in the browser section.
            Assert.True(objEngine.Update(0, "12.5", true), objEngine.ErrorDesc);
            Assert.Equal(new[] { "Hammer", "Pliers" }, Column(objSettings, 0));
            // The constraint narrows the name option's ShownItems as well as the result rows.
            Assert.Equal(new[] { "Hammer", "Pliers" }, objSettings.Options["name"].ShownItems);
            objConnection.Disconnect();
        }
    }
}
