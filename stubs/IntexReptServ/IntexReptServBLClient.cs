// Stand-in for the client of the report server, which runs the program's SQL on the ERP's
// Oracle database. Neither can be had here: this client runs the SQL itself on the stand-in
// MariaDB database (intex.sql beside this file) in its ORACLE sql_mode.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace WPFExcelReport
{
    public class IntexReptServBLClient
    {
        /// <summary>The setting: the environment variable INTEX_DB, else the database on this machine.</summary>
        public string ConnectionString = Environment.GetEnvironmentVariable("INTEX_DB")
            ?? "Server=127.0.0.1;Port=3307;Database=INTEX;User ID=root;";

        /// <summary>
        /// Runs the SQL with the named parameters and returns the filled DataSet. The Oracle
        /// placeholders :NAME become MySqlConnector's @NAME; the rest of the SQL runs unchanged.
        /// </summary>
        public DataSet GetDataSet(string commandText, Dictionary<string, object> parameters)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                new MySqlCommand("SET sql_mode='ORACLE'", connection).ExecuteNonQuery();

                MySqlCommand command = new MySqlCommand(Regex.Replace(commandText, @":(\w+)", "@$1"), connection);
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue("@" + parameter.Key, parameter.Value);
                }

                DataSet result = new DataSet();
                new MySqlDataAdapter(command).Fill(result);
                return result;
            }
        }
    }
}
