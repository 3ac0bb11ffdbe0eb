/*
 * Turns an XML settings document into a GimpedSettings object. Open creates the reader and Read
 * then fills Settings in a fixed order: connections, then each database's tables and columns, then
 * browser options, then the select fields and relations. The order matters because each later
 * section looks names up in what earlier sections stored: tables need data sources, and options
 * and relations need column aliases and earlier options. Each parser returns false on failure and
 * leaves the reason in ErrorDesc rather than throwing.
 */
namespace Gimped.XMLEngine
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    /// <summary>
    /// Holds one open document reader at a time; Open must succeed before Read is called.
    /// </summary>
    public class XMLParser
    {
        /// <summary>
        /// Created by Open and consumed by Read; it moves only forward, so Read works once per
        /// Open.
        /// </summary>
        private XmlReader Reader;
        /// <summary>
        /// Replaced with an empty instance at the start of every Read, so a failed Read leaves
        /// partly filled settings.
        /// </summary>
        public Gimped.Settings.GimpedSettings Settings = new Gimped.Settings.GimpedSettings();
        /// <summary>
        /// The message for the most recent false return from any method; it is not cleared on
        /// success.
        /// </summary>
        public string ErrorDesc;

        /// <summary>
        /// Returns false with ErrorDesc set when the file is missing or the reader cannot be
        /// created. DTD validation errors are not raised here but surface while Read advances the
        /// reader.
        /// </summary>
        public bool Open(string strPath)
        {
            //set the settings for the parse
            XmlReaderSettings objValidate = new XmlReaderSettings();
            // Dropping comments and whitespace means the parsers see only element and text nodes
            // when they test Name.
            objValidate.IgnoreComments = true;
            objValidate.IgnoreWhitespace = true;
            objValidate.ProhibitDtd = false;
            // With no resolver, external resources such as a DTD file are not fetched.
            objValidate.XmlResolver = null;
            objValidate.ValidationType = ValidationType.DTD;
            //create parse object
            if (System.IO.File.Exists(strPath) == false)
            {
                this.ErrorDesc = "Input file doesn't exist";
                return false;
            }
            try
            {
                // Any exception from reader creation is reported through ErrorDesc instead of
                // propagating.
                Reader = XmlReader.Create(strPath, objValidate);
            }
            catch (Exception e)
            {
                this.ErrorDesc = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks a document against its DTD without touching the Reader field or Settings, so it
        /// can run before or after Open.
        /// </summary>
        public bool ValidateXml(string strXmlPath)
        {
            XmlReaderSettings objValidate = new XmlReaderSettings();
            objValidate.ProhibitDtd = false;
            objValidate.XmlResolver = null;
            objValidate.ValidationType = ValidationType.DTD;

            XmlReader objReader = XmlReader.Create(strXmlPath, objValidate);
            try
            {
                // The empty body is intended: reading every node is what makes DTD validation
                // errors throw, and those are caught below.
                do
                {
                } while (objReader.Read());
            }
            catch (System.Exception e)
            {
                this.ErrorDesc = e.Message;
                return false;
            }
            finally
            {
                // Runs on both paths, so the file handle is released even when validation fails.
                objReader.Close();
            }
            return true;
        }

        /// <summary>
        /// Each section is handed to its parser as a subtree reader scoped to that element, so a
        /// parser's scans cannot run past the end of its section.
        /// </summary>
        public bool Read()
        {
            // A fresh instance keeps a second Read from mixing in results from an earlier one.
            this.Settings = new Gimped.Settings.GimpedSettings();
            bool blnReturn;
            string strName;
            XmlReader objXmlReader;

            // An error state means the outer reader already hit a parse or validation failure and
            // cannot be advanced.
            if (Reader.ReadState == ReadState.Error) return false;

            //get all data sources
            Reader.ReadToFollowing("connections");
            // Connections must be parsed first because ParseTables resolves each database's source
            // attribute against DataSources.
            objXmlReader = Reader.ReadSubtree();
            blnReturn = ParseConnections(objXmlReader);
            if (blnReturn == false) return false;

            //get all tables
            Reader.ReadToFollowing("database");
            // Every sibling database element is parsed, and the source attribute on each becomes
            // the data source name for all of its tables.
            do
            {
                strName = Reader.GetAttribute("source");
                objXmlReader = Reader.ReadSubtree();
                blnReturn = ParseTables(objXmlReader, strName);
                if (blnReturn == false) return false;
                // Returns false once no further database sibling follows, which ends the loop.
                blnReturn = Reader.ReadToNextSibling("database");
            } while (blnReturn);

            //get all browser information
            Reader.ReadToFollowing("browser");
            // Options come after the tables because each option's input and relations resolve
            // column aliases.
            objXmlReader = Reader.ReadSubtree();
            blnReturn = ParseBrowser(objXmlReader);
            if (blnReturn == false) return false;

            //get the select information
            Reader.ReadToFollowing("select");
            // The select section is last, so its relations may refer to any option defined in the
            // browser section.
            objXmlReader = Reader.ReadSubtree();
            blnReturn = ParseSelect(objXmlReader);
            if (blnReturn == false) return false;

            return true;
        }

        /// <summary>
        /// Registers one DataSource per source element, keyed by its name attribute, with no
        /// connection opened yet. A section with zero sources is an error, as is a blank name.
        /// </summary>
        private bool ParseConnections(XmlReader objReader)
        {
            int iConnections = 0;
            while (objReader.ReadToFollowing("source"))
            {
                Gimped.Settings.DataSource objSource;
                string strConnectionString, strName;
                try
                {
                    strConnectionString = objReader.GetAttribute("connstring");
                    strName = objReader.GetAttribute("name");
                }
                catch (XmlException e)
                {
                    this.ErrorDesc = e.Message;
                    return false;
                }
                objSource = new Gimped.Settings.DataSource();
                objSource.ConnectionString = strConnectionString;
                objSource.Connection = null;
                if (strName == "") { this.ErrorDesc = "Blank connection name"; return false; }
                this.Settings.DataSources.Add(strName, objSource);
                iConnections += 1;
            }
            //any connections?
            if (iConnections <= 0) { this.ErrorDesc = "Did not read any data sources"; return false; }
            return true;
        }

        /// <summary>
        /// Walks every node in one database element and builds a Table for each table element. Any
        /// exception inside, including errors raised while adding a table or parsing its columns,
        /// is turned into a false return with its message.
        /// </summary>
        private bool ParseTables(XmlReader objReader, string strDatabaseName)
        {
            while (objReader.Read())
            {
                // Only table elements are processed; the table's own columns are consumed through
                // the subtree reader below.
                if (objReader.Name == "table")
                {
                    XmlReader objXmlReader;
                    Gimped.Settings.Table objTable;
                    try
                    {
                        objTable = new Gimped.Settings.Table();
                        objTable.TableName = objReader.GetAttribute("source");
                        // All tables in this database share the DataSource named by the database
                        // element, so an unknown name fails the whole read.
                        if (this.Settings.DataSources.TryGetValue(strDatabaseName, out objTable.Source) == false)
                        {
                            this.ErrorDesc = "Could not link Table to ";
                            this.ErrorDesc += "DataSource " + strDatabaseName;
                            return false;
                        }
                        if (objTable.TableName == "") { this.ErrorDesc = "Blank table name"; return false; }
                        // Tables are keyed by their source attribute, which FindColByAlias later
                        // walks in collection order.
                        this.Settings.Tables.Add(objTable.TableName, objTable);
                        // The column parser works on a reader limited to this table element, so
                        // its column search stops at the end of this table.
                        objXmlReader = objReader.ReadSubtree();
                        if (this.ParseColumns(objXmlReader, objTable) == false) return false;
                    }
                    catch (Exception e)
                    {
                        this.ErrorDesc = e.Message;
                        return false;
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Builds one Column per column element. Columns are keyed by alias, while source becomes
        /// the Name; title and type come from child elements.
        /// </summary>
        private bool ParseColumns(XmlReader objReader, Gimped.Settings.Table objTable)
        {
            while (objReader.ReadToFollowing("column"))
            {
                string strName = "";
                string strAlias = "";
                string strTitle = "";
                string strType = "";
                try
                {
                    strName = objReader.GetAttribute("source");
                    strAlias = objReader.GetAttribute("alias");
                    // Inner reader bounded to the current column, so title and type are picked up
                    // only from this column's children.
                    XmlReader objColRead = objReader.ReadSubtree();
                    while (objColRead.Read())
                    {
                        if (objColRead.Name == "title")
                        {
                            strTitle = objReader.ReadElementContentAsString();
                        }
                        if (objColRead.Name == "type")
                        {
                            strType = objReader.ReadElementContentAsString();
                        }
                    }

                }
                catch (XmlException e)
                {
                    this.ErrorDesc = e.Message;
                    return false;
                }
                Gimped.Settings.Column objCol = new Gimped.Settings.Column();
                // A missing title falls back to the alias: for a column with alias "Customer" and
                // no title element, Title becomes "Customer".
                if (strTitle == "") strTitle = strAlias;
                objCol.Name = strName;
                objCol.Source = objTable;
                objCol.Title = strTitle;
                objCol.Type = strType;
                // This check comes after the column is built but before it is added, so a blank
                // alias never reaches the table's column collection.
                if (strAlias == "") { this.ErrorDesc = "Blank column alias"; return false; }
                objTable.Columns.Add(strAlias, objCol);
            }
            return true;
        }

        /// <summary>
        /// Each option element names an input column alias and an option alias, and may nest join
        /// or constrain relations.
        /// </summary>
        private bool ParseBrowser(XmlReader objReader)
        {
            while (objReader.ReadToFollowing("option"))
            {
                string strInput, strName;
                Gimped.Settings.Option objOption;
                XmlReader objRelationReader;
                Gimped.Settings.Column objInput;
                try
                {
                    strInput = objReader.GetAttribute("input");
                    strName = objReader.GetAttribute("alias");
                    objOption = new Gimped.Settings.Option();
                    // The input must already exist as a column alias in some table; otherwise the
                    // read fails with the name quoted in ErrorDesc.
                    objInput = FindColByAlias(strInput);
                    if (objInput != null)
                    {
                        objOption.Input = objInput;
                    }
                    else
                    {
                        this.ErrorDesc = "Could not find the column which corresponds with the name \"";
                        this.ErrorDesc += strInput + "\" as specified in an option input statement";
                        return false;
                    }
                    // The option's nested relations are parsed before the option itself is
                    // registered. As a result, a relation's with value can name an earlier option
                    // but not this one.
                    objRelationReader = objReader.ReadSubtree();
                    if (this.ParseRelations(objOption.Relations, objRelationReader) == false) return false;
                    //Save Option
                    //check alias
                    if (strName == "") { this.ErrorDesc = "Blank relation alias name"; return false; }
                    // Options keyed by alias let later relations look them up by name through the
                    // with attribute.
                    this.Settings.Options.Add(strName, objOption);
                    // A second list keeps the options in document order, which the keyed
                    // collection does not provide.
                    this.Settings.OrderedOptions.Add(objOption);
                }
                catch (XmlException e)
                {
                    this.ErrorDesc = e.Message;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads field elements up to the first constrain or join element, then hands the same
        /// reader, still on that element, to ParseRelations.
        /// </summary>
        private bool ParseSelect(XmlReader objReader)
        {
            //get all columns
            while (objReader.Read() && objReader.Name != "constrain" && objReader.Name != "join")
            {
                // Each field's input alias is resolved across all tables and appended to
                // SelectFields, so output order follows document order.
                if (objReader.Name == "field")
                {
                    Gimped.Settings.Column objColumn;
                    string strInput;
                    try
                    {
                        strInput = objReader.GetAttribute("input");
                    }
                    catch (XmlException e)
                    {
                        this.ErrorDesc = e.Message;
                        return false;
                    }
                    objColumn = FindColByAlias(strInput);
                    if (objColumn != null)
                    {
                        this.Settings.SelectFields.Add(objColumn);
                    }
                    else
                    {
                        this.ErrorDesc = "Could not find the column which corresponds with the ";
                        this.ErrorDesc += "name \"" + strInput + "\" as specified in a field input statement";
                        return false;
                    }

                }
            }

            // The loop above stopped on a relation element without consuming it. ParseRelations
            // checks the current node before reading on, so that first relation is not skipped.
            if (ParseRelations(this.Settings.SelectRelations, objReader) == false)
                return false;

            return true;
        }

        /// <summary>
        /// Appends a Relation to objContainer for every join or constrain node from the current
        /// position to the end of the reader. The set attribute must be a column alias. The with
        /// attribute is tried first as an option alias and then as a column alias.
        /// </summary>
        private bool ParseRelations(List<Gimped.Settings.Relation> objContainer, XmlReader objReader)
        {
            Gimped.Settings.Relation objRelation;
            string strSet, strWith;
            // A do-while loop inspects the node the reader already sits on before advancing. For a
            // fresh subtree reader, that first node is unnamed and so is ignored.
            do
            {
                // Any other node, such as a field or an end element, is skipped without error.
                if (objReader.Name == "join" || objReader.Name == "constrain")
                {
                    //get the constraint type
                    Gimped.Settings.LinkType enLinkType;
                    // A join element yields LinkType.Join, and every constrain element yields
                    // LinkType.Constraint.
                    if (objReader.Name == "join") enLinkType = Gimped.Settings.LinkType.Join;
                    else enLinkType = Gimped.Settings.LinkType.Constraint;
                    try
                    {
                        strSet = objReader.GetAttribute("set");
                        strWith = objReader.GetAttribute("with");
                        //link set to column
                        Gimped.Settings.Column objColSet = FindColByAlias(strSet);
                        if (objColSet == null)
                        {
                            this.ErrorDesc = "Could not find the column which corresponds with the name \"";
                            this.ErrorDesc += strSet + "\" as specified in a join set statement";
                            return false;
                        }
                        //try to link with option
                        Gimped.Settings.Option objOptWith;
                        // Options win over columns: if "Region" is both an option alias and a
                        // column alias, the relation links to the option.
                        if (this.Settings.Options.TryGetValue(strWith, out objOptWith))
                        {
                            objRelation = new Gimped.Settings.Relation(enLinkType, objColSet, objOptWith);
                        }
                        else
                        {
                            //may be a column
                            Gimped.Settings.Column objColWith = FindColByAlias(strWith);
                            // Failing both lookups ends the whole parse with the unresolved name
                            // quoted in ErrorDesc.
                            if (objColWith != null)
                            {
                                objRelation = new Gimped.Settings.Relation(enLinkType, objColSet, objColWith);
                            }
                            else
                            {
                                this.ErrorDesc = "Could not find the colum or option which corresponds with the name";
                                this.ErrorDesc += " \"" + strWith + "\" as specified in a join with statement";
                                return false;
                            }
                        }
                        objContainer.Add(objRelation);
                    }
                    catch (XmlException e)
                    {
                        this.ErrorDesc = e.Message;
                        return false;
                    }
                }
            } while (objReader.Read());
            return true;
        }

        /// <summary>
        /// Column aliases are unique only within a table. The first table in Tables order that
        /// holds the alias supplies the column, and null means no table has it.
        /// </summary>
        private Gimped.Settings.Column FindColByAlias(string strName)
        {
            Gimped.Settings.Column objCol;
            int i = 0;
            for (i = 0; i < this.Settings.Tables.Count; i++)
            {
                if (this.Settings.Tables.Values[i].Columns.TryGetValue(strName, out objCol))
                {
                    return objCol;
                }
            }
            return null;
        }
    }
}
