/*
 * Holds the configuration model and query results shared by the connection and database engines.
 * Data sources, tables and options are keyed by name in sorted lists, while OrderedOptions gives
 * options a position that Update indexes. A Relation ties a column either to another column (a
 * join) or to an option (a constraint). It keeps that target in one object field and records which
 * kind it is in WithType.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data;

namespace Gimped.Settings
{
    public class GimpedSettings
    {
        public SortedList<string, DataSource> DataSources;
        public SortedList<string, Table> Tables;
        public SortedList<string, Option> Options;
        /// <summary>
        /// Indexed by position in DBEngine.Update, separately from the name-keyed Options.
        /// </summary>
        public List<Option> OrderedOptions;

        public List<Column> SelectFields;
        /// <summary>
        /// Joins and constraints applied to the result query.
        /// </summary>
        public List<Relation> SelectRelations;

        /// <summary>
        /// Receives rows from DBEngine.DataTableFill.
        /// </summary>
        public DataTable Results;

        public GimpedSettings()
        {
            DataSources = new SortedList<string, DataSource>();
            Tables = new SortedList<string, Table>();
            Options = new SortedList<string, Option>();
            OrderedOptions = new List<Option>();
            SelectFields = new List<Column>();
            SelectRelations = new List<Relation>();
            Results = new DataTable();
        }
    }

    public class DataSource
    {
        public string ConnectionString;
        /// <summary>
        /// Filled by DBaseConn.Connect once the connection is open.
        /// </summary>
        public OdbcConnection Connection;
    }

    public class Table
    {
        public DataSource Source;
        public string TableName;
        public SortedList<string, Column> Columns;

        public Table()
        {
            Columns = new SortedList<string,Column>();
        }
    }

    public class Column
    {
        public Table Source;
        public string Name;
        /// <summary>
        /// Passed to TypeConvert.Convert to format constraint values in IN lists.
        /// </summary>
        public string Type;
        public string Title;
    }

    public class Option
    {
        public Column Input;
        public List<Relation> Relations;
        /// <summary>
        /// Values offered for choosing, replaced on each query.
        /// </summary>
        public List<string> ShownItems;
        /// <summary>
        /// Checked values; when non-empty they become IN filters in constraint relations.
        /// </summary>
        public List<string> SelectedItems;

        public Option()
        {
            Relations = new List<Relation>();
            ShownItems = new List<string>();
            SelectedItems = new List<string>();
        }
    }

    public class Relation
    {
        public Column Set;
        public LinkType Type;
        public WithType WithType;
        /// <summary>
        /// Holds either a Column or an Option, matching WithType.
        /// </summary>
        private object pWith;

        #region constructors
        public Relation(LinkType enuLinkType, Column objSet, Column objWith)
        {
            pWith = objWith;
            Set = objSet;
            Type = enuLinkType;
            WithType = WithType.Column;
        }
        public Relation(LinkType enuLinkType, Column objSet, Option objWith)
        {
            pWith = objWith;
            Set = objSet;
            Type = enuLinkType;
            WithType = WithType.Option;
        }
        #endregion

        /// <summary>
        /// Throws InvalidCastException when the relation was built with a Column.
        /// </summary>
        public Option WithOpt
        {
            get 
            {
                if (WithType == WithType.Column) throw new InvalidCastException("With is a Column"); 
                return (Option)pWith; 
            }
        }
        /// <summary>
        /// Throws InvalidCastException when the relation was built with an Option.
        /// </summary>
        public Column WithCol 
        {
            get 
            {
                if (WithType == WithType.Option) throw new InvalidCastException("With is an Option");
                return (Column)pWith; 
            }
        }
    }
}
