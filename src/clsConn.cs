/*
 * Holds state shared by Service's database methods: the strConn connection string and a static
 * 100000-slot table pairing each connection with its last-access time and transaction.
 */
using System.Data.SqlClient;
using System;
using System.Web.Configuration;

public class clsConn
{
    public static string myConnADOString = WebConfigurationManager.ConnectionStrings["strConn"].ConnectionString;

    public struct structConnection
    {
        public SqlConnection SQLConn;
        public DateTime LastTimeAccess;
        public SqlTransaction myTrans;
    }

    public static structConnection[] ArrayConn = new structConnection[100000];
}
