/*
 * Opens one ODBC connection from the settings' single data source and stores it on that data
 * source, where DBEngine reads it. Connect checks the source count before opening anything.
 * Disconnect closes whatever the list holds and empties it, and the finalizer calls Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Gimped.Settings;

namespace Gimped.ConnectionEngine
{
    public class DBaseConn
    {
        /// <summary>
        /// Set only when Connect returns false, to the reason for the failure.
        /// </summary>
        public string ErrorDesc;
        public List<OdbcConnection> DatabaseConnections;

        /// <summary>
        /// Fails with ErrorDesc set when there are zero or several data sources, or when building
        /// or opening the connection throws.
        /// </summary>
        public bool Connect(ref GimpedSettings objMainSettingsObject)
        {
            if (objMainSettingsObject.DataSources.Count > 1)
            {
                ErrorDesc = "Only one database source allowed \n XML configuration file specified more than one.";
                return false;
            }

            if (objMainSettingsObject.DataSources.Count == 0)
            {
                ErrorDesc = "XML configuration file did not specify any datasources.";
                return false;
            }

            // Created only after both count checks pass, so those early failures leave the
            // previous list in place.
            DatabaseConnections = new List<OdbcConnection>();
            foreach (DataSource objDataSource in objMainSettingsObject.DataSources.Values)
            {
                try
                {
                    DatabaseConnections.Add(new OdbcConnection(objDataSource.ConnectionString));
                    // Only one source can reach this loop, so index 0 is the connection just
                    // added.
                    DatabaseConnections[0].Open();
                    // Publishing the open connection on the data source is what lets DBEngine run
                    // its queries on it.
                    objMainSettingsObject.DataSources.Values[0].Connection = DatabaseConnections[0];
                }
                catch (Exception ex)
                {
                    ErrorDesc = ex.Message;
                    return false;
                }
            }
            
            return true;
        }
        /// <summary>
        /// Closes only non-null, open connections, then empties the list, so a second call finds
        /// nothing to close.
        /// </summary>
        public void Disconnect()
        {
            if (DatabaseConnections != null)
            {
                for (int i = 0; i < DatabaseConnections.Count; i++)
                {
                    if (DatabaseConnections[i] != null && DatabaseConnections[i].State == System.Data.ConnectionState.Open) DatabaseConnections[i].Close();
                }
                DatabaseConnections.Clear();
            }
        }
        ~DBaseConn()
        {
            Disconnect();
        }
    
    }

}
