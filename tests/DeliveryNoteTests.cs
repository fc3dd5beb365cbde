/*
 * Runs the delivery-note flow against the database the client connects to. A raw order query goes
 * through Connect2Proxy and DivideBy100. GetVVTLIEF, GetCOLOR and GetWBBST are then chained, each
 * fed a one-row key table built by Keys. Finally BuildDeliveryNoteData feeds DeliveryNoteReport,
 * whose workbook is read back. xUnit creates a new instance for each test, so data, its client and
 * setUI start fresh every time. The expected values depend on the rows loaded in that database.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using WPFExcelReport;
using Xunit;

// The window's handlers need WPF, which Mono lacks: these tests call DeliveryNoteData as the
// handlers do, against the stand-in database that stubs/IntexReptServ/start-db.sh loads.
public class DeliveryNoteTests
{
    /// <summary>
    /// The connection only creates commands; every query runs through the client, which takes its
    /// connection string from INTEX_DB or its default.
    /// </summary>
    private readonly DeliveryNoteData data = new DeliveryNoteData
    {
        OracleDB = new OracleConnection(),
        proxy = new IntexReptServBLClient()
    };

    /// <summary>
    /// An empty starting set, playing the part of the window's data set.
    /// </summary>
    private readonly DataSet setUI = new DataSet();

    // What ReloadVVTLIEF, ReloadCOLOR and ReloadWBBST put into the key row.
    private static DataRow Keys(object aufkrs, object auflfd, object aufpos, object liefsch = null, object tax = null)
    {
        // A single-row table with all five key columns as string columns; omitted shipment or
        // colour keys are stored as DBNull.
        DataTable keys = new DataTable("WBBST");
        foreach (string column in new[] { "WBBAUFKRS", "WBBAUFLFD", "WBBAUFPOS", "WBBALIEFSCH", "WBBTAX" })
        {
            keys.Columns.Add(column);
        }
        return keys.Rows.Add(aufkrs, auflfd, aufpos, liefsch, tax);
    }

    /// <summary>
    /// Reads the three order keys, the shipment number and WBBTAX from a VVTLIEF row, so that row
    /// must carry a WBBTAX column.
    /// </summary>
    private static DataRow ShipmentKeys(DataRow dwVVLIEFSCH)
    {
        return Keys(dwVVLIEFSCH["VVTAUFKRS"], dwVVLIEFSCH["VVTAUFLFD"], dwVVLIEFSCH["VVTAUFPOS"],
            dwVVLIEFSCH["VVTLIEFSCH"], dwVVLIEFSCH["WBBTAX"]);
    }

    private static string Gb2312(object text)
    {
        // The text arrives with each GB2312 byte as one Latin-1 character; the ISO-8859-1 bytes
        // recover the raw bytes, which are then decoded as gb2312.
        return Encoding.GetEncoding("gb2312").GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(text.ToString().Trim()));
    }

    private static List<string> Column(DataSet set, string table, string column)
    {
        // Trimmed values in table row order, with DBNull giving an empty string.
        return set.Tables[table].Rows.Cast<DataRow>().Select(dr => dr[column].ToString().Trim()).ToList();
    }

    [Fact]
    public void OrderListHoldsOnlyOpenOrdersInHundredthsAndGb2312()
    {
        OracleCommand command = data.OracleDB.CreateCommand();
        // Selects order lines of client '00' whose VKPSA is blank, whose VKPAUFART is 'NA' and
        // whose VKPERL is not 'J', joined to their customer.
        command.CommandText = "SELECT B.KDKUNDNA,A.VKPAUFKRS,A.VKPAUFLFD,A.VKPAUFPOS,A.VKPART, A.VKPFARBE,A.VKPGROE,A.VKPMENGE1,A.VKPMEEH,A.VKPKDKOMM,A.VKPZUSATZ, "
            + "trim(A.VKPKDBEZ)||trim(A.VKPKDARTNR)||trim(VKPKDFARBNR) as STR "
            + "FROM INTEX.VKPOS A,INTEX.KDSTAMM B "
            + " WHERE A.VKPMANDANT = B.KDMANDANT "
            + " AND A.VKPKUNDNR = B.KDKUNDNR AND VKPMANDANT = '00' "
            + " AND TRIM(VKPSA)IS NULL AND VKPAUFART ='NA' AND VKPERL <>'J' ";

        // A failed query yields an empty set, so Tables[0] throws here instead of failing an
        // assertion.
        DataTable orders = data.Connect2Proxy(command).Tables[0];
        // The quantity is stored in hundredths, so a stored 12345 becomes the 123.45 asserted
        // below.
        data.DivideBy100(orders, new Queue(new[] { "VKPMENGE1" }));

        // Sorted, because the query has no ORDER BY.
        Assert.Equal(new[] { "000101", "000102" }, orders.Rows.Cast<DataRow>().Select(dr => dr["VKPAUFLFD"].ToString()).OrderBy(s => s));
        DataRow order = orders.Select("VKPAUFLFD = '000101'")[0];
        Assert.Equal(123.45m, order["VKPMENGE1"]);
        Assert.Equal("上海纺织有限公司", Gb2312(order["KDKUNDNA"]));
        Assert.Equal("衬衫布K-01C-9", Gb2312(order["STR"]));
    }

    [Fact]
    public void LayoutQueryGivesTheEmptyPieceTableItsColumns()
    {
        setUI.Tables.Add("WBBST");
        OracleCommand command = data.OracleDB.CreateCommand();
        // RowNum<1 returns no rows but still gives the result its column layout.
        command.CommandText = "SELECT rownum AS CODE,WBBRWLFD AS CARD,WBBPOS AS ITM,WBBSTKNR AS PIECENO, WBBART AS ARTICLE,WBBVAR AS VAR,WBBFARBE AS COLOR,WBBCOLORIT AS COLORIT, " +
            "ROUND(WBBISTKLG/1000/0.9144,1) AS ACTYAND,ROUND(WBBIGEW/1000,1) AS ACTWEI,WBBURLIEFSCH, " +
            "ROUND(WBBIBRT/1000,0) AS WIDTH,WBBDPART AS LOT,WBBZENSUR||WBBZENSURKZ AS QUALITY, " +
            "WBBAUFKRS,WBBAUFLFD,WBBAUFPOS,WBBALIEFSCH,WBBTAX " +
            " FROM WBBST WHERE WBBMANDANT = '00' AND RowNum<1 ";
        DataSet result = data.Connect2Proxy(command);
        // The rename lets Merge match the empty WBBST table already in setUI instead of adding a
        // second table.
        result.Tables[0].TableName = "WBBST";

        DataSet merged = data.ImportDataTable(setUI, result.Tables[0]);

        Assert.Empty(merged.Tables["WBBST"].Rows);
        // Passes when the five key columns are a subset of the merged table's columns.
        Assert.Subset(new HashSet<string>(merged.Tables["WBBST"].Columns.Cast<DataColumn>().Select(dc => dc.ColumnName)),
            new HashSet<string> { "WBBAUFKRS", "WBBAUFLFD", "WBBAUFPOS", "WBBALIEFSCH", "WBBTAX" });
    }

    [Fact]
    public void ShipmentsOfTheChosenOrderReplaceTheLastOrdersInYardsAndKilograms()
    {
        DataSet set = data.GetVVTLIEF(setUI, Keys("26", "000102", "001"));
        Assert.Equal(new[] { "L26003" }, Column(set, "VVTLIEF", "VVTLIEFSCH"));

        // L26003 from the first call must be gone, so the second call replaces the shipment rows
        // instead of adding to them.
        set = data.GetVVTLIEF(set, Keys("26", "000101", "001"));

        Assert.Equal(new[] { "L26001", "L26002" }, Column(set, "VVTLIEF", "VVTLIEFSCH").OrderBy(s => s));
        DataRow shipment = set.Tables["VVTLIEF"].Select("VVTLIEFSCH = 'L26001'")[0];
        Assert.Equal("待发货", shipment["STATUS"]);
        Assert.Equal(1000m, shipment["QUANTITY"]);
        Assert.Equal(250.5m, shipment["KG"]);
    }

    [Fact]
    public void ColoursOfTheChosenShipmentComeOnceEach()
    {
        DataSet set = data.GetVVTLIEF(setUI, Keys("26", "000101", "001"));
        DataRow shipment = set.Tables["VVTLIEF"].Select("VVTLIEFSCH = 'L26001'")[0];

        // Two colours are expected, each once.
        set = data.GetCOLOR(set, ShipmentKeys(shipment));

        Assert.Equal(new[] { "A01", "B02" }, Column(set, "COLOR", "COLORSD").OrderBy(s => s));
        Assert.Equal("藏青", set.Tables["COLOR"].Select("COLORSD = 'A01'")[0]["DES"]);
    }

    [Fact]
    public void PiecesOfTheChosenColourComeSortedByRemarkInYardsAndKilograms()
    {
        DataSet set = data.GetVVTLIEF(setUI, Keys("26", "000101", "001"));
        DataRow shipment = set.Tables["VVTLIEF"].Select("VVTLIEFSCH = 'L26001'")[0];
        set = data.GetCOLOR(set, ShipmentKeys(shipment));
        // Puts the chosen colour code on the shipment row, so ShipmentKeys carries it into
        // GetWBBST.
        shipment["WBBTAX"] = set.Tables["COLOR"].Select("COLORSD = 'A01'")[0]["COLORSD"].ToString();

        set = data.GetWBBST(set, ShipmentKeys(shipment));

        // This order is not by piece number; row 2 is P0001.
        Assert.Equal(new[] { "P0002", "P0003", "P0001" }, Column(set, "WBBST", "PIECENO"));
        DataRow piece = set.Tables["WBBST"].Rows[2];
        Assert.Equal(100.0m, piece["ACTYAND"]);
        Assert.Equal(25.3m, piece["ACTWEI"]);
        Assert.Equal(2m, piece["WIDTH"]);
        Assert.Equal("A1", piece["QUALITY"]);
        Assert.Equal("藏青", piece["DES"]);
    }

    [Fact]
    public void AFailingQueryGivesTheDataSetBackUnchanged()
    {
        DataSet set = data.GetWBBST(setUI, Keys("26", "000101", "001", "L26001", "A01"));
        // Port 1 makes the next query fail, so Connect2Proxy logs the error and returns an empty
        // data set.
        data.proxy.ConnectionString = "Server=127.0.0.1;Port=1;Database=INTEX;User ID=root;";

        set = data.GetWBBST(set, Keys("26", "000101", "001", "L26001", "B02"));

        // The pieces of A01 from the first call remain.
        Assert.Equal(new[] { "P0002", "P0003", "P0001" }, Column(set, "WBBST", "PIECENO"));
    }

    [Fact]
    public void ExcelWritesTheChosenDeliveryNote()
    {
        // The report writes to the current directory, so the file lands in the temp directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        DataSet dsTarget = data.BuildDeliveryNoteData(new DataSet(), Keys("26", "000101", "001", "L26001", "A01"));
        DataRow dr = dsTarget.Tables["WBBST"].Rows[0];
        Dictionary<string, object> dicParamater = new Dictionary<string, object>();
        foreach (string key in new[] { "WBBAUFKRS", "WBBAUFLFD", "WBBAUFPOS", "WBBALIEFSCH", "WBBTAX" })
        {
            // The report's keys are copied as strings from the first piece row.
            dicParamater[key] = dr[key].ToString();
        }

        DeliveryNoteReport rpt = new DeliveryNoteReport(dicParamater);
        rpt.dsSource = dsTarget;
        string path = rpt.GetDeliveryNoteReport("EXCEL");

        ISheet sheet;
        using (FileStream file = File.OpenRead(path))
        {
            sheet = new HSSFWorkbook(file).GetSheetAt(0);
        }
        // One "|"-joined line per existing sheet row; null rows, such as the blank row 6, are
        // skipped.
        List<string> lines = Enumerable.Range(0, sheet.LastRowNum + 1).Select(i => sheet.GetRow(i))
            .Where(row => row != null).Select(row => string.Join("|", row.Cells.Select(c => c.ToString()))).ToList();
        Assert.Equal("L26001_A01.xls", Path.GetFileName(path));
        Assert.Contains("客户|上海纺织有限公司", lines);
        Assert.Contains("任务书编号|26000101001", lines);
        Assert.Contains("送货单号|L26001", lines);
        Assert.Contains("发货日期|20261201", lines);
        Assert.Contains("颜色|藏青", lines);
        // Piece lines are picked by their "P0" prefix, and they keep the WBBST row order.
        Assert.Equal(new[] { "P0002|T6501|D2601|2|50|12.7|A1", "P0003|T6501|D2602|2|60|15.2|B2", "P0001|T6501|D2601|2|100|25.3|A1" },
            lines.Where(line => line.StartsWith("P0")));
    }

    [Fact]
    public void ExcelFindsNoPiecesForAColourNotOnTheDeliveryNote()
    {
        // C03 is not on L26001, so no pieces are found, while the shipment table is still loaded.
        DataSet dsTarget = data.BuildDeliveryNoteData(new DataSet(), Keys("26", "000101", "001", "L26001", "C03"));

        Assert.Empty(dsTarget.Tables["WBBST"].Rows);
        Assert.NotEmpty(dsTarget.Tables["VVTLIEF"].Rows);
    }
}
