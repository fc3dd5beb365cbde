/*
 * Runs a four-level drill-down from open sales order lines to delivery notes, then tax/colour
 * codes, then fabric pieces, and exports the result as a delivery note report. At load, the window
 * builds an empty DataSet with one table per level and fills a SALESORDER table from Oracle
 * through DeliveryNoteData. Each grid selection clears the lower levels and reloads the next one.
 * It does this by copying key columns into a detached WBBST-shaped row (dwWBBST), which
 * DeliveryNoteData turns into bind parameters. The query button reruns all four queries with the
 * last key row and passes the first piece row's keys to the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.Windows;
using System.Windows.Controls;
using ReflectionStudio.Core.Events;
using System.Text;

namespace WPFExcelReport
{
    public partial class DeliveryNote : Window
    {
        /// <summary>
        /// Public so the opener can assign it; it must be set before the window loads, because
        /// InitDataBinding and Window_Loaded call CreateCommand on it.
        /// </summary>
        public OracleConnection OracleDB;
        public IntexReptServBLClient proxy;

        /// <summary>
        /// Filled from the second constructor; btnQuery_Click writes the selected keys into it and
        /// hands it to DeliveryNoteReport.
        /// </summary>
        private Dictionary<string, object> dicParamater;

        public OracleCommand orlReadCommand = new OracleCommand();
        /// <summary>
        /// Shared DataSet bound to every grid; it holds the VKPOS, VVTLIEF, COLOR and WBBST tables
        /// created in InitDataBinding, plus SALESORDER added at load.
        /// </summary>
        public DataSet setUI = new DataSet();
        public DataSet dsResult;
        public DataRow dwVKPOS;
        public DataRow dwVVLIEFSCH;
        public DataRow dwCOLOR;
        /// <summary>
        /// Key carrier row rebuilt by each Reload method; after ReloadWBBST it holds order,
        /// delivery note and tax keys, and btnQuery_Click queries with whatever it holds last.
        /// </summary>
        public DataRow dwWBBST;

        private DeliveryNoteData m_DeliveryNoteData;

        public DeliveryNote()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Used when the caller supplies report parameters; it also replaces the order-number label
        /// text.
        /// </summary>
        public DeliveryNote(Dictionary<string, object> dicParamater)
        {
            InitializeComponent();

            this.dicParamater = dicParamater;
            lblVKPAUFLFD.Text = "任务书编号";
        }

        /// <summary>
        /// InitDataBinding must run first, because it creates m_DeliveryNoteData and the empty
        /// tables that the loaded data is imported beside.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try {
                
                InitDataBinding();

                orlReadCommand = OracleDB.CreateCommand();
                // Lists open order lines for client '00', with an empty VKPSA, type 'NA' and
                // VKPERL not 'J'. STR joins the trimmed customer description, customer article and
                // customer colour numbers into one column.
                orlReadCommand.CommandText = "SELECT B.KDKUNDNA,A.VKPAUFKRS,A.VKPAUFLFD,A.VKPAUFPOS,A.VKPART, A.VKPFARBE,A.VKPGROE,A.VKPMENGE1,A.VKPMEEH,A.VKPKDKOMM,A.VKPZUSATZ, "
                + "trim(A.VKPKDBEZ)||trim(A.VKPKDARTNR)||trim(VKPKDFARBNR) as STR "
                + "FROM INTEX.VKPOS A,INTEX.KDSTAMM B "
                + " WHERE A.VKPMANDANT = B.KDMANDANT "
                + " AND A.VKPKUNDNR = B.KDKUNDNR AND VKPMANDANT = '00' "
                + " AND TRIM(VKPSA)IS NULL AND VKPAUFART ='NA' AND VKPERL <>'J' ";

                dsResult = m_DeliveryNoteData.Connect2Proxy(orlReadCommand);

                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = "SALESORDER";

                    // The quantity column name is passed in a queue, so more columns could be
                    // listed for the same treatment.
                    Queue Data100Filed = new Queue();

                    Data100Filed.Enqueue("VKPMENGE1");

                    m_DeliveryNoteData.DivideBy100(dsResult.Tables[0], Data100Filed);

                    byte[] gb2312Bytes;

                    string gb2312String;

                    // Text columns arrive with each GB2312 byte delivered as one character.
                    // Encoding with ISO-8859-1 turns every character back into its byte, and
                    // decoding those bytes as GB2312 rebuilds the Chinese text; only the customer
                    // name, STR and colour columns go through this.
                    foreach (DataRow dr in dsResult.Tables[0].Rows)
                    {

                        foreach (DataColumn dc in dsResult.Tables[0].Columns)
                        {
                            if (dc.ColumnName == "KDKUNDNA")
                            {

                                gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                                gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                                dr[dc.ColumnName] = gb2312String;

                            }

                            if (dc.ColumnName == "STR")
                            {

                                gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                                gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                                dr[dc.ColumnName] = gb2312String;

                            }
                            if (dc.ColumnName == "VKPFARBE")
                            {

                                gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                                gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                                dr[dc.ColumnName] = gb2312String;

                            }
                        }

                    }

                    foreach (DataTable dt in dsResult.Tables)
                    {
                        setUI = m_DeliveryNoteData.ImportDataTable(setUI, dt);
                    }
                }

                // Accepting changes marks the rewritten cells as unchanged, so the bound grids
                // hold no pending edits.
                setUI.AcceptChanges();

                DataContext = setUI;

            } catch (Exception err)
            {
                Tracer.Error(err.StackTrace, err);
            }
        }

        private void InitDataBinding()
        {
            m_DeliveryNoteData = new DeliveryNoteData();
            m_DeliveryNoteData.OracleDB = this.OracleDB;
            m_DeliveryNoteData.proxy = this.proxy;

            // The tables are created empty here so that each grid has a named table to bind to
            // before any selection is made.
            setUI.Tables.Add("VKPOS");
            setUI.Tables.Add("VVTLIEF");
            setUI.Tables.Add("COLOR");
            setUI.Tables.Add("WBBST");

            orlReadCommand = OracleDB.CreateCommand();
            // RowNum<1 makes Oracle return no rows, so this query and the three below only supply
            // the column layout for each table. The quantity is /100 rounded to 3 places, e.g.
            // 12345 becomes 123.45.
            orlReadCommand.CommandText = "SELECT B.KDKUNDNA,A.VKPAUFKRS,A.VKPAUFLFD,A.VKPAUFPOS,A.VKPART, A.VKPFARBE,A.VKPGROE,round(A.VKPMENGE1/100,3) AS QUANTITY,A.VKPMEEH, "
                                         + "A.VKPKDBEZ,A.VKPKDARTNR,A.VKPKDKOMM,A.VKPZUSATZ "
                                         + "FROM VKPOS A,KDSTAMM B "
                                         + " WHERE A.VKPMANDANT = B.KDMANDANT "
                                         + " AND A.VKPKUNDNR = B.KDKUNDNR AND RowNum<1";

            dsResult = m_DeliveryNoteData.Connect2Proxy(orlReadCommand);

            if (dsResult.Tables.Count > 0)
            {
                dsResult.Tables[0].TableName = "VKPOS";

                foreach (DataTable dt in dsResult.Tables)
                {
                    setUI = m_DeliveryNoteData.ImportDataTable(setUI, dt);
                }
            }

            // The quantity divides by 100 and then by 0.9144, the metres in a yard, e.g. 9144
            // gives 91.44 and then 100.000; the weight divides by 1000.
            orlReadCommand.CommandText = "SELECT VVTLIEFSCH,VVTLIEFSCHPOS,VVSTATUS,VVVERSART,VVSPED,VVTRENR, VVAVISNR,VVVERSDAT,round(VVTMTR/100/0.9144,3) AS QUANTITY,VVTKG/1000 AS KG,VVTAUFKRS,VVTAUFLFD,VVTAUFPOS " +
                                         " FROM VVTLIEF A,VVLIEF B WHERE A.VVTMANDANT = B.VVMANDANT " +
                                         " AND A.VVTLIEFSCH = B.VVLIEFSCH AND vvtmandant = '00' AND RowNum<1";

            dsResult = m_DeliveryNoteData.Connect2Proxy(orlReadCommand);

            if (dsResult.Tables.Count > 0)
            {
                dsResult.Tables[0].TableName = "VVTLIEF";

                foreach (DataTable dt in dsResult.Tables)
                {
                    setUI = m_DeliveryNoteData.ImportDataTable(setUI, dt);
                }
            }

            // Positions 1-2 of SDKEY hold the client, 3-5 the code shown as COLOR and position 24
            // must be 'V'; SDDATEN from position 2 gives the description.
            orlReadCommand.CommandText = "select substr(sdkey,3,3) as COLOR,substr(sddaten,2,10) as DES " +
                                         " from sddat " +
                                         " where sdsa = '0201' and substr(sdkey,1,2) = '00' AND substr(sdkey,24,1)= 'V'AND RowNum<1";

            dsResult = m_DeliveryNoteData.Connect2Proxy(orlReadCommand);

            if (dsResult.Tables.Count > 0)
            {
                dsResult.Tables[0].TableName = "COLOR";

                foreach (DataTable dt in dsResult.Tables)
                {
                    setUI = m_DeliveryNoteData.ImportDataTable(setUI, dt);
                }
            }

            // These aliases must match the ones GetWBBST returns, because the rows it imports land
            // in this table. Length and weight are /1000, and the length is also /0.9144, e.g.
            // 91440 gives 100.0.
            orlReadCommand.CommandText = "SELECT rownum AS CODE,WBBRWLFD AS CARD,WBBPOS AS ITM,WBBSTKNR AS PIECENO, WBBART AS ARTICLE,WBBVAR AS VAR,WBBFARBE AS COLOR,WBBCOLORIT AS COLORIT, " +
                                         "ROUND(WBBISTKLG/1000/0.9144,1) AS ACTYAND,ROUND(WBBIGEW/1000,1) AS ACTWEI,WBBURLIEFSCH, " +
                                         "ROUND(WBBIBRT/1000,0) AS WIDTH,WBBDPART AS LOT,WBBZENSUR||WBBZENSURKZ AS QUALITY, " +
                                         "WBBAUFKRS,WBBAUFLFD,WBBAUFPOS,WBBALIEFSCH,WBBTAX " +
                                         " FROM WBBST WHERE WBBMANDANT = '00' AND RowNum<1 ";
            
            dsResult = m_DeliveryNoteData.Connect2Proxy(orlReadCommand);

            if (dsResult.Tables.Count > 0)
            {
                dsResult.Tables[0].TableName = "WBBST";

                foreach (DataTable dt in dsResult.Tables)
                {
                    setUI = m_DeliveryNoteData.ImportDataTable(setUI, dt);
                }
            }

            setUI.AcceptChanges();
            VKPOSDataGrid.DataContext = setUI;
        }

        /// <summary>
        /// A new order line invalidates every lower level, so all tables except SALESORDER are
        /// emptied before the delivery notes are reloaded.
        /// </summary>
        private void MainDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach( DataTable dt in setUI.Tables)
            {
                if (dt.TableName != "SALESORDER")
                {
                    dt.Clear();
                }
            }

            setUI.AcceptChanges();
            DataRowView selectItem;
            
            try
            {
                // Deselection with no new row leaves the lower levels empty.
                if (e.AddedItems.Count == 0) return;
               
                selectItem = e.AddedItems[0] as DataRowView;
                dwVKPOS = selectItem.Row;

                // Shows the two order key parts joined, e.g. "AB" and "123456" give "AB123456".
                txtVKPAUFLFD.Text = dwVKPOS["VKPAUFKRS"].ToString() + dwVKPOS["VKPAUFLFD"].ToString();
                
                ReloadVVTLIEF(dwVKPOS);

            } catch (Exception err)
            {
                Tracer.Error(err.StackTrace, err);
            }
        }

        /// <summary>
        /// Selecting a delivery note reloads only the colour list; the piece grid is not cleared
        /// until a colour is chosen.
        /// </summary>
        private void listVVTLIEF_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems.Count == 0) return;

                DataRowView selectItem = e.AddedItems[0] as DataRowView;

                dwVVLIEFSCH = selectItem.Row;

                txtVVLIEFSCH.Text = dwVVLIEFSCH["VVTLIEFSCH"].ToString();

                ReloadCOLOR(dwVVLIEFSCH);
            }
            catch (Exception err)
            {
                Tracer.Error(err.StackTrace, err);
            }
        }

        private void listCOLOR_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems.Count == 0) return;

                DataRowView selectItem = e.AddedItems[0] as DataRowView;

                dwCOLOR = selectItem.Row;

                txtCOLOR.Text = dwCOLOR["COLOR"].ToString();

                // The tax code is stored in the selected delivery note row's placeholder WBBTAX
                // column, so that ReloadWBBST can read all keys from one row. COLORSD is used
                // because GetCOLOR leaves it unconverted, so it still matches the database value.
                dwVVLIEFSCH["WBBTAX"] = dwCOLOR["COLORSD"].ToString();
                
                ReloadWBBST(dwVVLIEFSCH);
            }
            catch (Exception err)
            {
                Tracer.Error(err.StackTrace, err);
            }
        }

        private void ReloadVVTLIEF(DataRow dwVKPOS)
        {
            // Clone copies only the WBBST columns, so the added row belongs to a throwaway table.
            // This gives a key row with the right column names without touching the WBBST grid.
            dwWBBST = setUI.Tables["WBBST"].Clone().Rows.Add();

            dwWBBST["WBBAUFKRS"] = dwVKPOS["VKPAUFKRS"];
            dwWBBST["WBBAUFLFD"] = dwVKPOS["VKPAUFLFD"];
            dwWBBST["WBBAUFPOS"] = dwVKPOS["VKPAUFPOS"];

            setUI = m_DeliveryNoteData.GetVVTLIEF(setUI, dwWBBST);
            listVVTLIEF.DataContext = setUI;
        }

        /// <summary>
        /// Extends the order keys with the delivery note number, so the colour query sees only
        /// pieces on that note.
        /// </summary>
        private void ReloadCOLOR(DataRow dwVVLIEFSCH)
        {
            dwWBBST = setUI.Tables["WBBST"].Clone().Rows.Add();

            dwWBBST["WBBAUFKRS"] = dwVVLIEFSCH["VVTAUFKRS"];
            dwWBBST["WBBAUFLFD"] = dwVVLIEFSCH["VVTAUFLFD"];
            dwWBBST["WBBAUFPOS"] = dwVVLIEFSCH["VVTAUFPOS"];
            dwWBBST["WBBALIEFSCH"] = dwVVLIEFSCH["VVTLIEFSCH"];

            setUI = m_DeliveryNoteData.GetCOLOR(setUI, dwWBBST);
            listCOLOR.DataContext = setUI;
        }

        /// <summary>
        /// Adds the tax code to the keys; this row is the one btnQuery_Click later reuses.
        /// </summary>
        private void ReloadWBBST(DataRow dwVVLIEFSCH)
        {
            dwWBBST = setUI.Tables["WBBST"].Clone().Rows.Add();

            dwWBBST["WBBAUFKRS"] = dwVVLIEFSCH["VVTAUFKRS"];
            dwWBBST["WBBAUFLFD"] = dwVVLIEFSCH["VVTAUFLFD"];
            dwWBBST["WBBAUFPOS"] = dwVVLIEFSCH["VVTAUFPOS"];
            dwWBBST["WBBALIEFSCH"] = dwVVLIEFSCH["VVTLIEFSCH"];
            dwWBBST["WBBTAX"] = dwVVLIEFSCH["WBBTAX"];

            setUI = m_DeliveryNoteData.GetWBBST(setUI, dwWBBST);
            listWBBST.DataContext = setUI;
        }

        /// <summary>
        /// Builds a fresh DataSet with all four levels from the last key row. The report is
        /// produced only when at least one piece row came back, and its parameters are taken from
        /// the first piece.
        /// </summary>
        private void btnQuery_Click(object sender, EventArgs e)
        {
            DataRow dr;
            DataSet dsTarget = new DataSet();

            dsTarget = m_DeliveryNoteData.BuildDeliveryNoteData(dsTarget, dwWBBST);

            if (dsTarget.Tables.Contains("WBBST") && dsTarget.Tables["WBBST"].Rows.Count > 0)
            {

                dr = dsTarget.Tables["WBBST"].Rows[0];

                dicParamater["WBBAUFKRS"] = dr["WBBAUFKRS"].ToString();
                dicParamater["WBBAUFLFD"] = dr["WBBAUFLFD"].ToString();
                dicParamater["WBBAUFPOS"] = dr["WBBAUFPOS"].ToString();
                dicParamater["WBBALIEFSCH"] = dr["WBBALIEFSCH"].ToString();
                dicParamater["WBBTAX"] = dr["WBBTAX"].ToString();

                DeliveryNoteReport rpt = new DeliveryNoteReport(dicParamater);
                rpt.dsSource = dsTarget;
                rpt.GetDeliveryNoteReport("EXCEL");
            }
        
        }
    }

    /// <summary>
    /// Query helper for the drill-down. Each Get method binds keys from a WBBST-shaped row, repairs
    /// GB2312 text, and replaces its table in the target DataSet. It uses the OracleDB,
    /// orlReadCommand, dsResult and Connect2Proxy members it inherits.
    /// </summary>
    public class DeliveryNoteData : BaseFunction
    {
        public DeliveryNoteData()
        {

        }

        public DeliveryNoteData(Dictionary<string, object> DicGlobalPara) :base(DicGlobalPara)
        {
            
        }

        /// <summary>
        /// Returns the pieces of one order position on one delivery note with one tax code, joined
        /// to their SDDAT '0201' description and sorted by WBBBEM. Any exception is logged and
        /// dsTarget is returned as it stood.
        /// </summary>
        public DataSet GetWBBST(DataSet dsTarget, DataRow dwWBBST)
        {

            string TableName = "WBBST";

            try
            {
                orlReadCommand = OracleDB.CreateCommand();

                // SDDAT rows are matched by client in SDKEY positions 1-2, tax code in positions
                // 3-5 and a 'V' at position 24, the same rule GetCOLOR uses.
                orlReadCommand.CommandText = "SELECT rownum AS CODE,WBBRWLFD AS CARD,WBBPOS AS ITM,WBBSTKNR AS PIECENO, " +
                                             "WBBART AS ARTICLE,WBBVAR AS VAR,WBBFARBE AS COLOR,WBBCOLORIT AS COLORIT, " +
                                             "ROUND(WBBISTKLG/1000/0.9144,1) AS ACTYAND,ROUND(WBBIGEW/1000,1) AS ACTWEI,WBBURLIEFSCH, " +
                                             "ROUND(WBBIBRT/1000,0) AS WIDTH,WBBDPART AS LOT,WBBZENSUR||WBBZENSURKZ AS QUALITY, " +
                                             "WBBAUFKRS,WBBAUFLFD,WBBAUFPOS,WBBALIEFSCH,WBBTAX,SUBSTR(SDDATEN,2,10) AS DES, " +
                                             " substr(wbbbem,1,3) as WBBBEM " +
                                             " FROM WBBST ,SDDAT " +
                                             " WHERE WBBMANDANT = SUBSTR(SDKEY,1,2) " +
                                             " AND WBBTAX = SUBSTR(SDKEY,3,3)" +
                                             " AND SDSA = '0201'" +
                                             " AND SUBSTR(SDKEY,24,1) = 'V' " +
                                             " AND WBBMANDANT = '00'" +
                                             " AND WBBAUFKRS = :WBBAUFKRS AND WBBAUFLFD =:WBBAUFLFD" +
                                             " AND WBBAUFPOS = :WBBAUFPOS AND WBBALIEFSCH = :WBBALIEFSCH" +
                                             " AND WBBTAX = :WBBTAX " +
                                             " ORDER BY WBBBEM ";
                
                // The parameter names must equal the :names in the SQL; each value is the carrier
                // row's column as a string.
                orlReadCommand.Parameters.Add("WBBAUFKRS", OracleType.NVarChar).Value = dwWBBST["WBBAUFKRS"].ToString();
                orlReadCommand.Parameters.Add("WBBAUFLFD", OracleType.NVarChar).Value = dwWBBST["WBBAUFLFD"].ToString();
                orlReadCommand.Parameters.Add("WBBAUFPOS", OracleType.NVarChar).Value = dwWBBST["WBBAUFPOS"].ToString();
                orlReadCommand.Parameters.Add("WBBALIEFSCH", OracleType.NVarChar).Value = dwWBBST["WBBALIEFSCH"].ToString();
                orlReadCommand.Parameters.Add("WBBTAX", OracleType.NVarChar).Value = dwWBBST["WBBTAX"].ToString();

                dsResult = Connect2Proxy(orlReadCommand);

                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = TableName;
                    dsResult.AcceptChanges();
                }

                byte[] gb2312Bytes;

                string gb2312String;

                // Only WBBTAX and DES are repaired here, by mapping characters back to bytes with
                // ISO-8859-1 and decoding them as GB2312.
                foreach (DataRow dr in dsResult.Tables[TableName].Rows)
                {

                    foreach (DataColumn dc in dsResult.Tables[TableName].Columns)
                    {
                        if (dc.ColumnName == "WBBTAX")
                        {
                            
                            gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                            gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                            dr[dc.ColumnName] = gb2312String;

                        }
                        if (dc.ColumnName == "DES")
                        {

                            gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                            gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                            dr[dc.ColumnName] = gb2312String;

                        }
                    }

                }

                foreach (DataTable dt in dsResult.Tables)
                {
                    // Clearing the old table before import keeps repeated selections from piling
                    // up rows from earlier keys.
                    if (dsTarget.Tables.Contains(TableName))
                    {
                        dsTarget.Tables[TableName].Clear();
                    }

                    dsTarget = ImportDataTable(dsTarget, dt);
                }

                dsTarget.AcceptChanges();

            } catch(Exception e)
            {
                Tracer.Error(e.StackTrace, e);
            }
            
            return dsTarget;
        }

        /// <summary>
        /// Lists the distinct tax/colour codes that occur on pieces of one order position and
        /// delivery note, with their descriptions. DISTINCT gives one row per code, however many
        /// pieces share it.
        /// </summary>
        public DataSet GetCOLOR(DataSet dsTarget, DataRow dwWBBST)
        {
            string TableName = "COLOR";

            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                // COLOR and COLORSD hold the same SDKEY substring; one is converted for display
                // and the other keeps the raw value for the next query.
                orlReadCommand.CommandText = "SELECT DISTINCT SUBSTR(SDKEY,3,3) AS COLOR,SUBSTR(SDDATEN,2,10) AS DES, " + 
                                             " SUBSTR(SDKEY,3,3) AS COLORSD" +
                                             " FROM WBBST ,SDDAT " +
                                             " WHERE WBBMANDANT = SUBSTR(SDKEY,1,2) " +
                                             " AND WBBTAX = SUBSTR(SDKEY,3,3)" +
                                             " AND SDSA = '0201'" +
                                             " AND SUBSTR(SDKEY,24,1) = 'V' " +
                                             " AND WBBAUFKRS = :WBBAUFKRS AND WBBAUFLFD =:WBBAUFLFD " +
                                             " AND WBBAUFPOS = :WBBAUFPOS AND WBBALIEFSCH = :WBBALIEFSCH ";

                orlReadCommand.Parameters.Add("WBBAUFKRS", OracleType.NVarChar).Value = dwWBBST["WBBAUFKRS"].ToString();
                orlReadCommand.Parameters.Add("WBBAUFLFD", OracleType.NVarChar).Value = dwWBBST["WBBAUFLFD"].ToString();
                orlReadCommand.Parameters.Add("WBBAUFPOS", OracleType.NVarChar).Value = dwWBBST["WBBAUFPOS"].ToString();
                orlReadCommand.Parameters.Add("WBBALIEFSCH", OracleType.NVarChar).Value = dwWBBST["WBBALIEFSCH"].ToString();

                dsResult = Connect2Proxy(orlReadCommand);

                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = TableName;
                    dsResult.AcceptChanges();
                }

                byte[] gb2312Bytes;

                string gb2312String;

                foreach (DataRow dr in dsResult.Tables[TableName].Rows)
                {

                    foreach (DataColumn dc in dsResult.Tables[TableName].Columns)
                    {
                        // Every column except COLORSD goes through the ISO-8859-1 to GB2312 round
                        // trip.
                        if (dc.ColumnName != "COLORSD" )
                        {

                            gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                            gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                            dr[dc.ColumnName] = gb2312String;

                        }
                    }

                }

                foreach (DataTable dt in dsResult.Tables)
                {
                    if (dsTarget.Tables.Contains(TableName))
                    {
                        dsTarget.Tables[TableName].Clear();
                    }

                    dsTarget = ImportDataTable(dsTarget, dt);
                }

                dsTarget.AcceptChanges();

            }
            catch (Exception e)
            {
                Tracer.Error(e.StackTrace, e);
            }

            return dsTarget;
        }

        /// <summary>
        /// Lists the delivery note lines of one order position with their header data and the
        /// status text from SDDAT '5555'. Here SDKEY positions 3-4 hold the status.
        /// </summary>
        public DataSet GetVVTLIEF(DataSet dsTarget, DataRow dwWBBST)
        {
            string TableName = "VVTLIEF";

            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                orlReadCommand.CommandText = "SELECT VVTLIEFSCH,VVTLIEFSCHPOS,SUBSTR(SDDATEN,2,20) AS STATUS,VVVERSART,VVSPED,VVTRENR, "+
                                             "VVAVISNR,VVVERSDAT,round(VVTMTR/100/0.9144,3) AS QUANTITY,ROUND(VVTKG/1000,3) AS KG, " +
                                             " VVTAUFKRS,VVTAUFLFD,VVTAUFPOS,'' AS WBBTAX" +
                                             " FROM VVTLIEF,VVLIEF,SDDAT " +
                                             " WHERE VVTMANDANT = VVMANDANT " +
                                             " AND VVTLIEFSCH = VVLIEFSCH AND VVTMANDANT = '00'" +
                                             " AND VVMANDANT = SUBSTR(SDKEY,1,2)" +
                                             " AND VVSTATUS = SUBSTR(SDKEY,3,2)" +
                                             " AND SDSA = '5555' " +
                                             " AND VVTAUFKRS = :VVTAUFKRS AND VVTAUFLFD = :VVTAUFLFD" + 
                                             " AND VVTAUFPOS = :VVTAUFPOS ";

                // The VVT parameters are filled from the carrier row's WBB columns, because the
                // same row is passed to every Get method.
                orlReadCommand.Parameters.Add("VVTAUFKRS", OracleType.NVarChar).Value = dwWBBST["WBBAUFKRS"].ToString();
                orlReadCommand.Parameters.Add("VVTAUFLFD", OracleType.NVarChar).Value = dwWBBST["WBBAUFLFD"].ToString();
                orlReadCommand.Parameters.Add("VVTAUFPOS", OracleType.NVarChar).Value = dwWBBST["WBBAUFPOS"].ToString();
                
                dsResult = Connect2Proxy(orlReadCommand);

                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = TableName;
                    dsResult.AcceptChanges();
                }

                byte[] gb2312Bytes;

                string gb2312String;

                // Only the status text needs the GB2312 repair here.
                foreach (DataRow dr in dsResult.Tables[TableName].Rows)
                {

                    foreach (DataColumn dc in dsResult.Tables[TableName].Columns)
                    {
                        if (dc.ColumnName == "STATUS")
                        {

                            gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                            gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                            dr[dc.ColumnName] = gb2312String;

                        }
                    }

                }

                foreach (DataTable dt in dsResult.Tables)
                {
                    if (dsTarget.Tables.Contains(TableName))
                    {
                        dsTarget.Tables[TableName].Clear();
                    }

                    dsTarget = ImportDataTable(dsTarget, dt);
                }

                dsTarget.AcceptChanges();

            }
            catch (Exception e)
            {
                Tracer.Error(e.StackTrace, e);
            }

            return dsTarget;
        }

        /// <summary>
        /// Returns the single order line behind the carrier row's three order keys, using the same
        /// open-line filter as the load query. It is called only from BuildDeliveryNoteData.
        /// </summary>
        public DataSet GetVKPOS(DataSet dsTarget, DataRow dwWBBST)
        {
            string TableName = "VKPOS";

            try
            {
                orlReadCommand = OracleDB.CreateCommand();
                orlReadCommand.CommandText = "SELECT KDKUNDNA,VKPAUFKRS,VKPAUFLFD,VKPAUFPOS,VKPART, "
                                             + "VKPFARBE,VKPGROE,round(VKPMENGE1/100,3) AS QUANTITY,VKPMEEH, "
                                             + "VKPKDBEZ,VKPKDARTNR,VKPKDFARBNR,VKPKDKOMM,VKPZUSATZ,KDNAME1 "
                                             + "FROM VKPOS,KDSTAMM  "
                                             + " WHERE VKPMANDANT = KDMANDANT "                                             
                                             + " AND VKPKUNDNR = KDKUNDNR AND VKPMANDANT = '00' "
                                             + " AND TRIM(VKPSA)IS NULL AND VKPAUFART ='NA'"
                                             + "AND VKPERL <>'J' "
                                             + "AND VKPAUFKRS = :VKPAUFKRS AND VKPAUFLFD = :VKPAUFLFD"
                                             + " AND VKPAUFPOS = :VKPAUFPOS";

                orlReadCommand.Parameters.Add("VKPAUFKRS", OracleType.NVarChar).Value = dwWBBST["WBBAUFKRS"].ToString();
                orlReadCommand.Parameters.Add("VKPAUFLFD", OracleType.NVarChar).Value = dwWBBST["WBBAUFLFD"].ToString();
                orlReadCommand.Parameters.Add("VKPAUFPOS", OracleType.NVarChar).Value = dwWBBST["WBBAUFPOS"].ToString();
                
                dsResult = Connect2Proxy(orlReadCommand);

                if (dsResult.Tables.Count > 0)
                {
                    dsResult.Tables[0].TableName = TableName;
                }

                byte[] gb2312Bytes;

                string gb2312String;

                foreach (DataRow dr in dsResult.Tables[TableName].Rows)
                {

                    // Unlike the other Get methods, this one runs every column through the GB2312
                    // repair, numeric ones included.
                    foreach (DataColumn dc in dsResult.Tables[TableName].Columns)
                    {
                        gb2312Bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(dr[dc.ColumnName].ToString().Trim());

                        gb2312String = Encoding.GetEncoding("gb2312").GetString(gb2312Bytes);

                        dr[dc.ColumnName] = gb2312String;
                    }

                }

                foreach (DataTable dt in dsResult.Tables)
                {
                    if (dsTarget.Tables.Contains(TableName))
                    {
                        dsTarget.Tables[TableName].Clear();
                    }

                    dsTarget = ImportDataTable(dsTarget, dt);
                }

                dsTarget.AcceptChanges();

            }
            catch (Exception e)
            {
                Tracer.Error(e.StackTrace, e);
            }

            return dsTarget;
        }

        /// <summary>
        /// Runs the four queries in drill-down order, each replacing its own table in dsTarget.
        /// VKPOS and VVTLIEF use the three order keys, COLOR also uses the delivery note, and WBBST
        /// also uses the tax code.
        /// </summary>
        public DataSet BuildDeliveryNoteData(DataSet dsTarget, DataRow dwWBBST)
        {
            try
            {
                dsTarget = GetVKPOS(dsTarget, dwWBBST);
                dsTarget = GetVVTLIEF(dsTarget, dwWBBST);
                dsTarget = GetCOLOR(dsTarget, dwWBBST);
                dsTarget = GetWBBST(dsTarget, dwWBBST);

                
            }
            catch (Exception e)
            {
                Tracer.Error(e.StackTrace, e);
            }
            return dsTarget;
        }

    }
}
