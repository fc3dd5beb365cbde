using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using ReflectionStudio.Core.Events;

namespace WPFExcelReport
{
    /// <summary>
    /// What the data classes share: the command factory, the report service client, and the
    /// handling of the data sets that come back.
    /// </summary>
    public class BaseFunction
    {
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;
        public OracleCommand orlReadCommand = new OracleCommand();
        public DataSet dsResult;

        protected Dictionary<string, object> DicGlobalPara;

        public BaseFunction()
        {
        }

        public BaseFunction(Dictionary<string, object> DicGlobalPara)
        {
            this.DicGlobalPara = DicGlobalPara;
        }

        /// <summary>
        /// Runs the command through the report service. A failure is logged and gives an empty
        /// data set, so callers find no table.
        /// </summary>
        public DataSet Connect2Proxy(OracleCommand orlCommand)
        {
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                foreach (OracleParameter parameter in orlCommand.Parameters)
                {
                    parameters[parameter.ParameterName] = parameter.Value;
                }

                return proxy.GetDataSet(orlCommand.CommandText, parameters);
            }
            catch (Exception e)
            {
                Tracer.Error(e.StackTrace, e);
                return new DataSet();
            }
        }

        /// <summary>Divides the named columns of every row by 100.</summary>
        public void DivideBy100(DataTable dtSource, Queue fields)
        {
            foreach (DataRow dr in dtSource.Rows)
            {
                foreach (string field in fields)
                {
                    if (dr[field] != DBNull.Value)
                    {
                        dr[field] = Convert.ToDecimal(dr[field]) / 100;
                    }
                }
            }
        }

        /// <summary>
        /// Brings the table into the set under its name, adding the table, or the columns and
        /// rows it lacks.
        /// </summary>
        public DataSet ImportDataTable(DataSet dsTarget, DataTable dtSource)
        {
            dsTarget.Merge(dtSource);
            return dsTarget;
        }
    }
}
