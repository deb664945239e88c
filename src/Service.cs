/*
 * Serves SQL Server access through web methods, keyed by a slot index into the static
 * clsConn.ArrayConn table. SS opens a connection, parks it in the first free slot and returns that
 * index as plain text. The other database methods receive the index encrypted and decrypt it with
 * clsSecurity.Decrypt, and BG, GD, JS and AF reopen a connection if the slot was emptied. BG
 * stores a transaction in the slot for CM or RB to finish, while GD, JS and AF run decrypted SQL
 * text, joining that transaction when asked. ST closes the slot, and AD and AP check or change
 * directory passwords, either locally or through a configured remote service.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Data;

using System.DirectoryServices;
using System.Web.Configuration;
using System.IO;


/// <summary>
/// Instances hold no fields; every connection and transaction lives in clsConn's static table, so
/// all requests in the application share the same slots.
/// </summary>
[WebService(Namespace = "CloudOffice")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : System.Web.Services.WebService
{
    public Service()
    {
    }

    /// <summary>
    /// Sweeps idle slots, then opens a fresh connection and claims the first empty slot for it. If
    /// every slot is taken, it closes the new connection and throws.
    /// </summary>
    [WebMethod]
    public String SS()
    {
        try
        {
            // Because the pools are cleared, connections closed afterwards are discarded instead
            // of being kept for reuse.
            SqlConnection.ClearAllPools();
            // This lock orders the sweep and the slot search between concurrent SS calls; the
            // other methods touch slots without taking it.
            lock (clsConn.ArrayConn)
            {
                for (int i = 0; i < clsConn.ArrayConn.Length; i ++)
                {
                    // A slot is closed when its last access is more than 60 seconds old: touched
                    // at t, it survives a sweep at t+59 s and is closed at t+61 s. Closing rolls
                    // back any pending transaction on that connection, and myTrans itself is left
                    // in the slot.
                    if (clsConn.ArrayConn[i].SQLConn != null && clsConn.ArrayConn[i].LastTimeAccess.AddSeconds(60) < DateTime.Now)
                    {
                        clsConn.ArrayConn[i].SQLConn.Close();
                        clsConn.ArrayConn[i].SQLConn = null;
                    }
                }
            }
            // Opening happens outside the lock, so a slow connect does not block other SS calls;
            // two concurrent calls each get their own connection, and the second lock gives them
            // different slots.
            SqlConnection SQLConn = new SqlConnection(clsConn.myConnADOString);
            SQLConn.Open();
            int iConnection = 0;
            lock (clsConn.ArrayConn)
            {
                // iConnection is declared outside the loop so its final value shows whether a free
                // slot was found.
                for (; iConnection < clsConn.ArrayConn.Length; iConnection++)
                {
                    if (clsConn.ArrayConn[iConnection].SQLConn == null)
                    {
                        clsConn.ArrayConn[iConnection].SQLConn = SQLConn;
                        clsConn.ArrayConn[iConnection].LastTimeAccess = DateTime.Now;
                        break;
                    }
                }
            }
            // The loop leaves iConnection equal to the array length only when no break happened,
            // meaning all 100000 slots are occupied.
            if (iConnection == clsConn.ArrayConn.Length)
            {
                SQLConn.Close();
                throw new Exception("\r" + "\r" + "WebService không còn chỗ cho kết nối mới đến cơ sở dữ liệu!" + "\r" + "\r");
            }
            // The index is returned unencrypted; later calls must send it encrypted so that
            // clsSecurity.Decrypt turns it back into this number.
            return iConnection.ToString();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Decrypts the slot index and, if the slot's connection is open, closes it and empties the
    /// slot. A connection in any other state stays in the slot, and an index outside 0 to 99999
    /// fails through the catch.
    /// </summary>
    [WebMethod]
    public void ST(String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            SqlConnection.ClearAllPools();
            if (clsConn.ArrayConn[myIndex].SQLConn != null && clsConn.ArrayConn[myIndex].SQLConn.State == ConnectionState.Open)
            {
                clsConn.ArrayConn[myIndex].SQLConn.Close();
                clsConn.ArrayConn[myIndex].SQLConn = null;
            }
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            // The raw message is logged first, then matched in order: 'Bad Data', an invalid
            // Base-64 character and an invalid Base-64 length each become their own fixed message,
            // and anything else is rethrown. BG, CM, RB, GD, JS and AF repeat this mapping word
            // for word, so a change here belongs in all seven.
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts a transaction on the slot's connection and stores it in myTrans for CM, RB and the
    /// COCLEVER option of GD, JS and AF. Calling it again while a transaction is pending makes
    /// BeginTransaction throw, since SqlConnection does not allow parallel transactions.
    /// </summary>
    [WebMethod]
    public void BG(String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            // A slot emptied by the SS sweep or by ST gets a new connection here, so the slot
            // index stays usable after a timeout.
            if (clsConn.ArrayConn[myIndex].SQLConn == null)
            {
                SqlConnection SQLConn = new SqlConnection(clsConn.myConnADOString);
                SQLConn.Open();
                clsConn.ArrayConn[myIndex].SQLConn = SQLConn;
            }
            // The timestamp must be refreshed on every call; if a slot with a transaction goes
            // untouched for over 60 seconds, a sweep in SS can close it, which rolls the
            // transaction back.
            clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
            clsConn.ArrayConn[myIndex].myTrans = clsConn.ArrayConn[myIndex].SQLConn.BeginTransaction();
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Commits myTrans when the slot's connection is open. Unlike BG, it does not reopen an empty
    /// slot; a null connection or missing transaction raises an exception that goes through the
    /// catch.
    /// </summary>
    [WebMethod]
    public void CM(String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            if (clsConn.ArrayConn[myIndex].SQLConn.State == ConnectionState.Open)
            {
                clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
                clsConn.ArrayConn[myIndex].myTrans.Commit();
            }
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirror of CM that rolls back myTrans instead of committing it, with the same open-state
    /// check and error mapping.
    /// </summary>
    [WebMethod]
    public void RB(String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            if (clsConn.ArrayConn[myIndex].SQLConn.State == ConnectionState.Open)
            {
                clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
                clsConn.ArrayConn[myIndex].myTrans.Rollback();
            }
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs decrypted SQL text on the slot's connection and returns every result set as a table of
    /// a DataSet; for example, two SELECT statements yield tables Table and Table1. With COCLEVER
    /// true, the command joins the transaction started by BG.
    /// </summary>
    [WebMethod]
    public DataSet GD(String COINTEL, Boolean COCLEVER, String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            if (clsConn.ArrayConn[myIndex].SQLConn == null)
            {
                try
                {
                    SqlConnection SQLConn = new SqlConnection(clsConn.myConnADOString);
                    SQLConn.Open();
                    clsConn.ArrayConn[myIndex].SQLConn = SQLConn;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
            DataSet dts = new DataSet();
            SqlDataAdapter dta = new SqlDataAdapter();
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = clsSecurity.Decrypt(COINTEL);
            // Queries may run for up to 180 seconds before the command times out.
            cmd.CommandTimeout = 180;
            cmd.Connection = clsConn.ArrayConn[myIndex].SQLConn;
            // While BG's transaction is pending, SqlCommand refuses to run unless its Transaction
            // is set, so callers must pass COCLEVER true between BG and CM or RB.
            if (COCLEVER)
                cmd.Transaction = clsConn.ArrayConn[myIndex].myTrans;
            dta.SelectCommand = cmd;
            // Fill leaves an already open connection open, so the slot keeps its connection for
            // the next call.
            dta.Fill(dts);
            return dts;
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same query path as GD, but the DataSet goes back as a compressed string from Zip instead of
    /// a serialized DataSet.
    /// </summary>
    [WebMethod]
    public String JS(String COINTEL, Boolean COCLEVER, String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            if (clsConn.ArrayConn[myIndex].SQLConn == null)
            {
                try
                {
                    SqlConnection SQLConn = new SqlConnection(clsConn.myConnADOString);
                    SQLConn.Open();
                    clsConn.ArrayConn[myIndex].SQLConn = SQLConn;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
            DataSet dts = new DataSet();
            SqlDataAdapter dta = new SqlDataAdapter();
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = clsSecurity.Decrypt(COINTEL);
            cmd.CommandTimeout = 180;
            cmd.Connection = clsConn.ArrayConn[myIndex].SQLConn;
            if (COCLEVER)
                cmd.Transaction = clsConn.ArrayConn[myIndex].myTrans;
            dta.SelectCommand = cmd;
            dta.Fill(dts);
            StringWriter writer = new StringWriter();
            // WriteSchema puts the table schema inline, so the receiver can rebuild column types
            // when it reads the XML back into a DataSet.
            dts.WriteXml(writer, XmlWriteMode.WriteSchema);
            return Zip(writer.ToString());
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Executes decrypted SQL text and returns the count from ExecuteNonQuery, which is -1 for
    /// statements other than INSERT, UPDATE and DELETE. CONAME holds encrypted parameter names, and
    /// COOBJECT holds the values at the same positions.
    /// </summary>
    [WebMethod]
    public int AF(String COINTEL, bool COCLEVER, String[] CONAME, object[] COOBJECT, String COOFFICE)
    {
        try
        {
            int myIndex = Convert.ToInt32(clsSecurity.Decrypt(COOFFICE));
            if (clsConn.ArrayConn[myIndex].SQLConn == null)
            {
                try
                {
                    SqlConnection SQLConn = new SqlConnection(clsConn.myConnADOString);
                    SQLConn.Open();
                    clsConn.ArrayConn[myIndex].SQLConn = SQLConn;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            clsConn.ArrayConn[myIndex].LastTimeAccess = DateTime.Now;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = clsConn.ArrayConn[myIndex].SQLConn;
            if (COCLEVER)
                cmd.Transaction = clsConn.ArrayConn[myIndex].myTrans;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = clsSecurity.Decrypt(COINTEL);
            cmd.CommandTimeout = 180;
            // A null CONAME runs the command without parameters; otherwise COOBJECT must be at
            // least as long as CONAME, or the loop fails on a missing value.
            if (CONAME != null)
            {
                for (int j = 0; j < CONAME.Length; j ++)
                {
                    // Every parameter is declared Binary whatever its value, so the SQL text must
                    // expect binary data at each named placeholder.
                    SqlParameter myParam = new SqlParameter(clsSecurity.Decrypt(CONAME[j]), SqlDbType.Binary);
                    myParam.Value = COOBJECT[j];
                    // A null value becomes DBNull.Value, which SqlCommand sends as SQL NULL.
                    if (myParam.Value == null)
                        myParam.Value = DBNull.Value;
                    myParam.Direction = ParameterDirection.Input;
                    cmd.Parameters.Add(myParam);
                }
            }
            return cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            clsSecurity.WriteEventLog(ex.Message);
            if (ex.Message.IndexOf("Bad Data") != -1)
            {
                throw new Exception("\r" + "\r" + "Khoá bí mật để mã hoá thông tin giữa CloudOffice và WebService không phù hợp!" + "\r" + "\r");
            }
            else
            {
                if (ex.Message.IndexOf("Invalid character in a Base-64 string") != -1)
                {
                    throw new Exception("\r" + "\r" + "Dữ liệu tra đổi giữa CloudOffice và WebService không phù hợp. WebService nhận được thông tin bất hợp pháp!" + "\r" + "\r");
                }
                else
                {
                    if (ex.Message.IndexOf("Invalid length for a Base-64 char array") != -1)
                    {
                        throw new Exception("\r" + "\r" + "Chuẩn khởi động dữ liệu nhận được từ CloudOffice không đúng. WebService nhận được thông tin khởi động bất hợp pháp!" + "\r" + "\r");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Checks a directory login by decrypting the user name, password and domain, then returns 1 on
    /// success, 2 when the server is unreachable and 0 on other failures. If strADServiceURL holds
    /// a URL, the still-encrypted arguments go to that service instead, and any exception there
    /// gives 3.
    /// </summary>
    [WebMethod]
    public int AD(String COINTEL, String CONAME, String COOFFICE)
    {
        // Decryption runs before the branch, so a wrong key throws here even when the call is
        // forwarded.
        string userName = clsSecurity.Decrypt(COINTEL);
        string password = clsSecurity.Decrypt(CONAME);
        string domain = clsSecurity.Decrypt(COOFFICE);
        // The strADServiceURL entry must exist in connectionStrings; an empty value selects the
        // local check.
        string serviceURL = WebConfigurationManager.ConnectionStrings["strADServiceURL"].ConnectionString;
        if (String.IsNullOrEmpty(serviceURL))
        {
            return Authenticate(userName, password, domain);
        }
        else
        {
            COService.Service client = new COService.Service();
            client.Url = serviceURL;
            try
            {
                return client.AD(COINTEL, CONAME, COOFFICE);
            }
            catch (Exception)
            {
                return 3;
            }
        }
    }

    /// <summary>
    /// Changes a directory password with the same local-or-remote choice as AD. Results are 1
    /// changed, 0 logon failure, 2 server unreachable, 3 remote call failed and 4 anything else,
    /// such as an unknown user.
    /// </summary>
    [WebMethod]
    public int AP(String COINTEL, String CONAME, String CONEAR, String COOFFICE)
    {
        String userName = clsSecurity.Decrypt(COINTEL);
        String OldPassword = clsSecurity.Decrypt(CONAME);
        String NewPassword = clsSecurity.Decrypt(CONEAR);
        string domain = clsSecurity.Decrypt(COOFFICE);
        string serviceURL = WebConfigurationManager.ConnectionStrings["strADServiceURL"].ConnectionString;
        if (String.IsNullOrEmpty(serviceURL))
        {
            return ResetPass(userName, OldPassword, NewPassword, domain);
        }
        else
        {
            COService.Service client = new COService.Service();
            client.Url = serviceURL;
            try
            {
                return client.AP(COINTEL, CONAME, CONEAR, COOFFICE);
            }
            catch (Exception)
            {
                return 3;
            }
        }
    }

    /// <summary>
    /// Returns 1 when binding with the given credentials succeeds, 2 when the error message says
    /// the server is not operational, and 0 for any other error.
    /// </summary>
    private int Authenticate(string userName, string password, string domain)
    {
        int iAd = 0;
        try
        {
            using (DirectoryEntry de = new DirectoryEntry("LDAP://" + domain, userName, password))
            {
                // DirectoryEntry binds lazily; reading NativeObject forces the bind, which is
                // where bad credentials throw.
                object native = de.NativeObject;
                iAd = 1;
            }
        }
        catch (Exception ex)
        {
            if (ex.Message.IndexOf("The server is not operational") != -1)
            {
                return 2;
            }
        }
        return iAd;
    }

    /// <summary>
    /// Binds with the old password, finds the account by SAMAccountName, calls ChangePassword with
    /// the old and new passwords and commits. iResetPass starts at 4, so a missing account or an
    /// unrecognised error returns 4, while 'Logon failure' returns 0 and an unreachable server
    /// returns 2.
    /// </summary>
    private int ResetPass(string userName, string Oldpassword, string Newpassword, string domain)
    {
        int iResetPass = 4;
        try
        {
            DirectoryEntry de = new DirectoryEntry("LDAP://" + domain, userName, Oldpassword);
            if (de != null)
            {
                DirectorySearcher searcher = new DirectorySearcher(de);
                // Escaping keeps the user name literal: a*b becomes (SAMAccountName=a\2ab),
                // matching only that name rather than any name that starts with a and ends with b.
                searcher.Filter = "(SAMAccountName=" + EscapeLdapFilter(userName) + ")";
                SearchResult result = searcher.FindOne();
                if (result != null)
                {
                    DirectoryEntry usr = result.GetDirectoryEntry();
                    if (usr != null)
                    {
                        usr.Invoke("ChangePassword", new object[] { Oldpassword, Newpassword });
                        usr.CommitChanges();
                        iResetPass = 1;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (ex.Message.IndexOf("The server is not operational") != -1)
            {
                return 2;
            }
            if (ex.Message.IndexOf("Logon failure") != -1)
            {
                return 0;
            }
        }
        return iResetPass;
    }

    /// <summary>
    /// Replaces backslash, asterisk, parentheses and NUL with a backslash and their two-digit hex
    /// code, so j(s) becomes j\28s\29. Other characters pass through unchanged, and null returns
    /// null.
    /// </summary>
    private static string EscapeLdapFilter(string value)
    {
        if (value == null)
            return value;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\':
                    sb.Append("\\5c");
                    break;
                case '*':
                    sb.Append("\\2a");
                    break;
                case '(':
                    sb.Append("\\28");
                    break;
                case ')':
                    sb.Append("\\29");
                    break;
                case '\0':
                    sb.Append("\\00");
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Encodes text as UTF-16 bytes, gzips them and returns the Base64 of a buffer whose first four
    /// bytes hold the uncompressed byte count, in BitConverter's machine byte order, followed by
    /// the gzip data.
    /// </summary>
    private string Zip(string text)
    {
        byte[] buffer = System.Text.Encoding.Unicode.GetBytes(text);
        MemoryStream ms = new MemoryStream();
        // leaveOpen true keeps ms alive after the GZipStream is disposed; disposal writes the gzip
        // trailer, so ms is read only after this block.
        using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
        {
            zip.Write(buffer, 0, buffer.Length);
        }

        // Writing left the position at the end; rewinding lets Read copy the whole stream.
        ms.Position = 0;

        byte[] compressed = new byte[ms.Length];
        ms.Read(compressed, 0, compressed.Length);

        byte[] gzBuffer = new byte[compressed.Length + 4];
        System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
        // The prefix counts bytes, not characters: the text ab encodes to 4 bytes, so the prefix
        // holds 4.
        System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
        return Convert.ToBase64String(gzBuffer);
    }
}
