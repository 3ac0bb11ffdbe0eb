/*
 * Builds SQL text from the settings model and runs it on the connection stored on the first data
 * source. Option queries fill each option's ShownItems list, and the result query fills the shared
 * Results table. Initialize must run first because it stores the settings the other methods read.
 * Update then changes one option's checked items and reruns every option query and the result
 * query with IN filters. The query builders share a table-name list: the SELECT, join and
 * constraint builders append to it, and CreateFrom consumes it. For this reason CreateFrom is
 * always the last string.Format argument, even though its text is placed before the WHERE.
 */
using System;
using System.Text;
using System.Data.Odbc;
using System.Collections.Generic;

using Gimped.Settings;
using Gimped.DataTypeConversion;

namespace Gimped.DatabaseEngine
{
    public class DBEngine
    {
        #region declarations

        /// <summary>
        /// Assigned in Initialize; every query builder and fill reads it.
        /// </summary>
        private GimpedSettings _Settings;

        public string ErrorDesc;

        #endregion
        #region Query initiliazition public calls

        /// <summary>
        /// Fills each option with its distinct values limited only by joins, then fills the result
        /// table. It stops and returns false at the first failed query.
        /// </summary>
        public bool Initialize(ref GimpedSettings objSettings)
        {
            OdbcConnection connection;
            string strSQL;

            _Settings = objSettings;
            // Set by DBaseConn.Connect when it opened the connection.
            connection = _Settings.DataSources.Values[0].Connection;

            foreach(Option option in _Settings.Options.Values)
            {
                strSQL = InitialOptionBoxQuery(option);

                if(!OptionBoxFill(connection, strSQL, option)) return false;
            }

            strSQL = InitialDataTableQuery();
            if(!DataTableFill(connection, strSQL)) return false;
           
            return true;
        }
        /// <summary>
        /// Runs the query and replaces ShownItems with the first column of every row, as strings.
        /// On an OdbcException, ErrorDesc gets each ODBC error's message, native code, source and
        /// state.
        /// </summary>
        private bool OptionBoxFill(OdbcConnection objDBConnection, string strSQL, Option objOption)
        {
            OdbcCommand command;
            OdbcDataReader reader;

            try
            {
                command = new OdbcCommand(strSQL, objDBConnection);
                reader = command.ExecuteReader();
            }
            catch (OdbcException ex)
            {
                ErrorDesc = "";
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    ErrorDesc = ErrorDesc + "Index #" + i + "\n" +
                         "Message: " + ex.Errors[i].Message + "\n" +
                         "Native: " + ex.Errors[i].NativeError.ToString() + "\n" +
                         "Source: " + ex.Errors[i].Source + "\n" +
                         "SQL: " + ex.Errors[i].SQLState + "\n";
                }
                return false;
            }

            // Cleared only after the query has executed, so a failed query leaves the previous
            // items shown.
            objOption.ShownItems.Clear();

            while(reader.Read())
            {
                objOption.ShownItems.Add(reader[0].ToString());
            }
            reader.Close();
            command.Dispose();

            return true;
        }
        #endregion
        #region Option Related

        /// <summary>
        /// Records the option's table for FROM and aliases the value as output for ORDER BY. For
        /// example, a table Sales and a column Region give "SELECT DISTINCT(Sales.Region) AS
        /// output".
        /// </summary>
        private string SetUpOptionSQL(Option objOption, List<string>objTables)
        {
            string strSQL;

            objTables.Add(objOption.Input.Source.TableName);

            strSQL = string.Format("SELECT DISTINCT({0}.{1}) AS output", objOption.Input.Source.TableName, objOption.Input.Name);
            return strSQL;
        }

        private string InitialOptionBoxQuery(Option objOption)
        {
            List<string> objTables = new List<string>();
            
            string strSQL;

            // Arguments are evaluated left to right, so CreateFrom sees the tables added by the
            // select and the joins, while placeholder {2} puts FROM before WHERE.
            strSQL = string.Format("{0} {2} {1} ORDER BY output;"
            , SetUpOptionSQL(objOption, objTables)
            , CreateWhereJoins(objOption.Relations, objTables)
            , CreateFrom(objTables));

            return strSQL;
        }

        #endregion
        #region Datatable Related

        /// <summary>
        /// Selects the configured fields with joins only and no option filters.
        /// </summary>
        private string InitialDataTableQuery()
        {
            List<string> objTables = new List<string>();
            
            string strSQL;

            strSQL = string.Format("{0} {2} {1}", 
                CreateSelect(objTables), 
                CreateWhereJoins(_Settings.SelectRelations, objTables), 
                CreateFrom(objTables));

            strSQL = strSQL + ";";

            return strSQL;
        }

        /// <summary>
        /// Like InitialDataTableQuery but adds the IN filters. CreateWhereConstraints runs before
        /// CreateFrom, so constrained tables also appear in FROM.
        /// </summary>
        private string UpdateDataTableQuery()
        {
            List<string> objTables = new List<string>();

            string strSQL;

            // Constraints start with "AND", so they attach to the WHERE that CreateWhereJoins
            // opens, with or without joins.
            strSQL = string.Format("{0} {3} {1} {2}",
                CreateSelect(objTables), 
                CreateWhereJoins(_Settings.SelectRelations, objTables), 
                CreateWhereConstraints(_Settings.SelectRelations, objTables),
                CreateFrom(objTables));
            
            strSQL = strSQL + ";";

            return strSQL;
        }

        /// <summary>
        /// Reads SelectFields[0] directly, so at least one select field is required.
        /// </summary>
        private string CreateSelect(List<string> objTables)
        {
            string strSelect = "SELECT " + _Settings.SelectFields[0].Source.TableName + "." + _Settings.SelectFields[0].Name;

            objTables.Add(_Settings.SelectFields[0].Source.TableName);

            for(int i=1; i < _Settings.SelectFields.Count; i++)
            {
                strSelect = strSelect + ", ";
                strSelect = strSelect + _Settings.SelectFields[i].Source.TableName + "." + _Settings.SelectFields[i].Name;
                objTables.Add(_Settings.SelectFields[i].Source.TableName);
            }

            return strSelect;
        }

        /// <summary>
        /// Walks the list from the end, removing each entry and emitting it only if no earlier copy
        /// remains. This lists each table once and leaves the list empty. Example: [A, B, A] gives
        /// " FROM B, A".
        /// </summary>
        private string CreateFrom(List<string> objTables)
        {
            string strTables = " FROM ";
            string strTable;
            for (int i = objTables.Count - 1; i >= 0; i--)
            {
                strTable = objTables[i];
                objTables.RemoveAt(i);
                if (!objTables.Contains(strTable))
                {
                    strTables = strTables + strTable + ", ";
                }
            }
            // Drops the trailing ", " after the last table.
            strTables = strTables.Remove(strTables.Length - 2);
            return strTables;
        }

        /// <summary>
        /// Turns each Join relation into an equality condition and records both tables. Example:
        /// Orders.CustId joined with Customers.Id gives " WHERE Orders.CustId = Customers.Id ".
        /// </summary>
        private string CreateWhereJoins(List<Relation> objRelationList, List<string> objTables)
        {
            string strWhere = " WHERE ";
            int intJoinCnt=0;

            foreach(Relation objRelation in objRelationList)
            {
                if(objRelation.Type == LinkType.Join)
                {
                    objTables.Add(objRelation.Set.Source.TableName);
                    // WithCol throws unless the relation was built with a Column, so joins need
                    // the Column constructor.
                    objTables.Add(objRelation.WithCol.Source.TableName);
                    strWhere = strWhere + objRelation.Set.Source.TableName + "." + objRelation.Set.Name + " = " + objRelation.WithCol.Source.TableName + "." + objRelation.WithCol.Name +" AND ";
                    intJoinCnt ++;
                }
            }
            // With no joins, "WHERE 1=1" still opens a condition for the constraints' "AND"s;
            // otherwise the trailing "AND " is cut, leaving one space before the next part.
            if(intJoinCnt == 0) return  " WHERE 1=1 ";
            else strWhere = strWhere.Remove(strWhere.Length -4);
            return strWhere;
        }

        /// <summary>
        /// For each Constraint relation whose option has checked items, appends "AND table.col
        /// IN(v1, v2)". Each value is passed through TypeConvert.Convert with the column's Type.
        /// Returns an empty string when nothing applies.
        /// </summary>
        private string CreateWhereConstraints(List<Relation> objRelationList, List<string> objTables)
        {
            string strWhere = "";
            foreach(Relation objRelation in objRelationList)
            {
                // Only Constraint relations that point to an option with checked values add a filter.
                // Unchecked options narrow nothing.
                if(objRelation.Type == LinkType.Constraint && objRelation.WithOpt.SelectedItems.Count > 0)
                {
                    strWhere = strWhere + "AND " + objRelation.Set.Source.TableName + "." + objRelation.Set.Name + " IN(";
                    objTables.Add(objRelation.Set.Source.TableName);
                        foreach(string item in objRelation.WithOpt.SelectedItems) strWhere = strWhere + TypeConvert.Convert(item, objRelation.Set.Type) + ", ";  
                    // Removes the trailing ", ". The count check guarantees at least one value was
                    // written.
                    strWhere = strWhere.Remove(strWhere.Length-2);
                    strWhere = strWhere +")";
                }
            }
            return strWhere;
        }

        /// <summary>
        /// Fills rows into the Results table held by the settings, building the same ODBC error
        /// text as OptionBoxFill on failure.
        /// </summary>
        public bool DataTableFill(OdbcConnection objDBConnection, string strSQL)
        {
            OdbcDataAdapter adapter = new OdbcDataAdapter(strSQL, objDBConnection);

            try
            {
                adapter.Fill(_Settings.Results);
            }
            catch (OdbcException ex)
            {
                ErrorDesc = "";
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    ErrorDesc = ErrorDesc + "Index #" + i + "\n" +
                         "Message: " + ex.Errors[i].Message + "\n" +
                         "Native: " + ex.Errors[i].NativeError.ToString() + "\n" +
                         "Source: " + ex.Errors[i].Source + "\n" +
                         "SQL: " + ex.Errors[i].SQLState + "\n";
                }
                return false;
            }

            return true;
        }
        #endregion
        #region Updates public calls
        /// <summary>
        /// intActivityOn indexes OrderedOptions. "Select All" clears that option's checked items,
        /// so it filters nothing. Otherwise the item is added or removed. Every option is then
        /// requeried with its joins and constraints, then the result table, stopping at the first
        /// failure.
        /// </summary>
        public bool Update(int intActivityOn, string strItem, bool blnChecked)
        {
            string strSQL;
            OdbcConnection connection;
            List<string> objTables = new List<string>();
            int i;

            if(strItem == "Select All")
            {
                _Settings.OrderedOptions[intActivityOn].SelectedItems.Clear();
            }
            else
            {
                if(blnChecked)
                {
                    _Settings.OrderedOptions[intActivityOn].SelectedItems.Add(strItem);
                    // Sorting keeps checked items, and so the IN value order, stable whatever
                    // order they were clicked in.
                    _Settings.OrderedOptions[intActivityOn].SelectedItems.Sort();
                }
                else _Settings.OrderedOptions[intActivityOn].SelectedItems.Remove(strItem);
            }

            connection = _Settings.DataSources.Values[0].Connection;

            for(i=0; i<_Settings.Options.Count; i++)
            {
                // Each option's query starts with no recorded tables.
                objTables.Clear();

                // ORDER BY uses the output alias from SetUpOptionSQL.
                strSQL = string.Format("{0} {3} {1} {2} ORDER BY OUTPUT",
                SetUpOptionSQL(_Settings.OrderedOptions[i], objTables),
                CreateWhereJoins(_Settings.OrderedOptions[i].Relations, objTables),
                CreateWhereConstraints(_Settings.OrderedOptions[i].Relations, objTables),
                CreateFrom(objTables));
                
                if(!OptionBoxFill(connection, strSQL, _Settings.OrderedOptions[i]))
                {
                    return false;
                }
            }

            strSQL = UpdateDataTableQuery();
            if(!DataTableFill(connection, strSQL)) return false;

            return true;
        }
        #endregion
    }
}
