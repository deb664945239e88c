/*
 * Exercises the database methods of the running site over SOAP through Soap.Call, with helpers
 * that build each request and decode its result. A few cases instead create Service in this
 * process to work on clsConn.ArrayConn directly. Every request names its session by the encrypted
 * SS value in COOFFICE. GD replies are read as a schema followed by a DiffGram, and JS replies as
 * a length-prefixed GZip of Unicode XML. The SQL is SQLite's dialect: temp tables,
 * sqlite_temp_master and X'..' literals.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

public class DatabaseTests
{
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    static string SS()
    {
        // The value is encrypted here because Call puts COOFFICE into the request as given, while
        // Soap.Enc encrypts only the sql text.
        return clsSecurity.Encrypt(Soap.Call("", "SS").Value);
    }

    static XElement Call(string method, string office, string sql = null, bool clever = false, params XElement[] more)
    {
        // Without sql, the request holds only COOFFICE. With sql, it holds COINTEL, then COCLEVER
        // as plain "true" or "false" (not encrypted), then any extra elements, with COOFFICE last.
        var parameters = sql == null ? new XElement[0] : new[] { Soap.Enc("COINTEL", sql), new XElement(Soap.Ns + "COCLEVER", clever) };
        return Soap.Call("", method, parameters.Concat(more).Concat(new[] { new XElement(Soap.Ns + "COOFFICE", office) }).ToArray());
    }

    static DataTable GD(string office, string sql)
    {
        XElement result = Call("GD", office, sql);
        var ds = new DataSet();
        // The Result element's first child is read as the schema and its last as the DiffGram
        // rows. Loading the schema first is what gives the columns their types.
        ds.ReadXmlSchema(result.Elements().First().CreateReader());
        ds.ReadXml(result.Elements().Last().CreateReader(), XmlReadMode.DiffGram);
        return ds.Tables[0];
    }

    // AF with binary parameters, each given as name and value (byte[] or null).
    static int AF(string office, string sql, bool clever, params object[] nameValues)
    {
        var names = new XElement(Soap.Ns + "CONAME");
        var objects = new XElement(Soap.Ns + "COOBJECT");
        // nameValues alternates name and value, so an odd count makes nameValues[i + 1] throw. For
        // example, ("@a", large, "@b", null) gives two CONAME strings and two COOBJECT anyType
        // elements, the second marked xsi:nil.
        for (int i = 0; i < nameValues.Length; i += 2)
        {
            names.Add(Soap.Enc("string", (string)nameValues[i]));
            var bytes = (byte[])nameValues[i + 1];
            // A byte array is sent as xsd:base64Binary, with the xsd prefix declared on the
            // element itself so that the type name resolves.
            objects.Add(bytes == null ? new XElement(Soap.Ns + "anyType", new XAttribute(Xsi + "nil", true))
                : new XElement(Soap.Ns + "anyType", new XAttribute(Xsi + "type", "xsd:base64Binary"), new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"), Convert.ToBase64String(bytes)));
        }
        // The Result text is parsed as an int, which the INSERT and UPDATE cases below compare
        // with the count of rows changed.
        return (int)Call("AF", office, sql, clever, names, objects);
    }

    [Fact]
    public void SS_opens_a_new_session_each_call()
    {
        Assert.NotEqual(Soap.Call("", "SS").Value, Soap.Call("", "SS").Value);
    }

    // The cases below call the service's class in this process, where the slots can be set up.
    [Fact]
    public void SS_gives_out_again_the_slot_of_a_connection_idle_over_a_minute()
    {
        int slot = int.Parse(new Service().SS());
        // Marking the slot as last used 61 seconds ago puts it just past one minute, so the next
        // SS is expected to hand out this same slot.
        clsConn.ArrayConn[slot].LastTimeAccess = DateTime.Now.AddSeconds(-61);
        Assert.Equal(slot.ToString(), new Service().SS());
    }

    [Fact]
    public void SS_fails_when_every_slot_is_taken()
    {
        // Every slot without a SQLConn gets an unopened connection and the current time, so no
        // slot is free or idle. The finally step clears only those slots, leaving them free for
        // later tests.
        var free = Enumerable.Range(0, clsConn.ArrayConn.Length).Where(i => clsConn.ArrayConn[i].SQLConn == null).ToList();
        free.ForEach(i => clsConn.ArrayConn[i] = new clsConn.structConnection { SQLConn = new SqlConnection(), LastTimeAccess = DateTime.Now });
        try
        {
            // Assert.Throws matches the exact type, so SS must throw Exception itself, not a
            // subclass.
            Assert.Throws<Exception>(() => new Service().SS());
        }
        finally
        {
            free.ForEach(i => clsConn.ArrayConn[i].SQLConn = null);
        }
    }

    [Fact]
    public void ST_closes_the_sessions_connection_and_GD_opens_another()
    {
        string office = SS();
        // A temp table exists only on the connection that made it. Seeing it through GD shows the
        // two calls shared a connection, and its absence after ST shows that GD got a new one.
        AF(office, "CREATE TEMP TABLE mine (x INTEGER)", false);
        Assert.Single(GD(office, "SELECT name FROM sqlite_temp_master").Rows);
        Call("ST", office);
        Assert.Empty(GD(office, "SELECT name FROM sqlite_temp_master").Rows);
    }

    [Fact]
    public void CM_commits_and_RB_rolls_back()
    {
        string office = SS(), other = SS();
        AF(office, "CREATE TABLE tr (x INTEGER)", false);
        AF(other, "CREATE TEMP TABLE mine (x INTEGER)", false);
        Call("BG", office);
        Call("BG", other);
        Assert.Equal(1, AF(office, "INSERT INTO tr VALUES (1)", true));
        Assert.Equal(1, AF(other, "INSERT INTO mine VALUES (1)", true));
        Call("CM", office);
        Call("RB", other);
        Call("BG", office);
        Assert.Equal(1, AF(office, "INSERT INTO tr VALUES (2)", true));
        Call("RB", office);
        // Read through the other session, tr shows only 1: the 2 was rolled back, and the 1 is
        // visible from another connection, so it was committed.
        Assert.Equal(new object[] { 1L }, GD(other, "SELECT x FROM tr").Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.Empty(GD(other, "SELECT x FROM mine").Rows);
    }

    [Fact]
    public void GD_and_JS_return_rows_values_and_types()
    {
        string office = SS();
        AF(office, "CREATE TABLE gd (i INTEGER, r REAL, t TEXT, b BLOB)", false);
        AF(office, "INSERT INTO gd VALUES (1, 2.5, 'one', X'0102'), (2, NULL, 'two', X'')", false);
        DataTable table = GD(office, "SELECT * FROM gd ORDER BY i");
        // Declared types map INTEGER to long, REAL to double, TEXT to string and BLOB to byte[].
        // Row 2 checks that a NULL real comes back as DBNull and that X'' comes back as an empty
        // array, not as null.
        Assert.Equal(new[] { typeof(long), typeof(double), typeof(string), typeof(byte[]) }, table.Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal(new object[] { 1L, 2.5, "one", new byte[] { 1, 2 } }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { 2L, DBNull.Value, "two", new byte[0] }, table.Rows[1].ItemArray);

        // The JS value is base64 of a 4-byte length of the unpacked XML, followed by GZip data.
        // The unpacked data is Unicode XML carrying its own schema, which must give the same types
        // and values as GD.
        byte[] packed = Convert.FromBase64String(Call("JS", office, "SELECT * FROM gd ORDER BY i").Value);
        var xml = new MemoryStream();
        new GZipStream(new MemoryStream(packed, 4, packed.Length - 4), CompressionMode.Decompress).CopyTo(xml);
        Assert.Equal(BitConverter.ToInt32(packed, 0), xml.Length);
        var ds = new DataSet();
        ds.ReadXml(new StringReader(Encoding.Unicode.GetString(xml.ToArray())), XmlReadMode.ReadSchema);
        Assert.Equal(table.Columns.Cast<DataColumn>().Select(c => c.DataType), ds.Tables[0].Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal(table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray), ds.Tables[0].Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
    }

    [Fact]
    public void AF_binds_binary_parameters()
    {
        string office = SS();
        // At 9000 bytes, the value is longer than 8000, SQL Server's largest fixed varbinary
        // length. (byte)i wraps every 256, so the content still varies.
        byte[] large = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
        AF(office, "CREATE TABLE af (k INTEGER, a BLOB, b BLOB)", false);
        Assert.Equal(1, AF(office, "INSERT INTO af VALUES (1, @a, @b)", false, "@a", large, "@b", null));
        Assert.Equal(1, AF(office, "INSERT INTO af VALUES (2, @a, @b)", false, "@a", new byte[] { 7 }, "@b", new byte[] { 8, 9 }));
        // The UPDATE matches row 2 by a = X'07' and row 1 by k = 1, so 2 rows change and both b
        // values become X'05', while row 1 keeps the large a.
        Assert.Equal(2, AF(office, "UPDATE af SET b = @b WHERE a = @a OR k = 1", false, "@a", new byte[] { 7 }, "@b", new byte[] { 5 }));
        DataTable table = GD(office, "SELECT a, b FROM af ORDER BY k");
        Assert.Equal(new object[] { large, new byte[] { 5 } }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { new byte[] { 7 }, new byte[] { 5 } }, table.Rows[1].ItemArray);
    }

    [Fact]
    public void A_failing_statement_comes_back_as_a_fault_and_goes_to_the_event_log()
    {
        var fault = Assert.Throws<Exception>(() => GD(SS(), "SELECT * FROM missing"));
        Assert.Contains("no such table: missing", fault.Message);
        // The variable is expected as "local:" followed by a folder. The prefix is cut off, and
        // every file under that folder is searched for the message.
        string log = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
        Assert.Contains(Directory.GetFiles(log, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("no such table: missing"));
    }
}
