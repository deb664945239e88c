using System.Data.SqlClient;
using System;
using System.Web.Configuration;

public class clsConn
{
    public static SqlTransaction myTrans;
    public static string myConnADOString = WebConfigurationManager.ConnectionStrings["strConn"].ConnectionString;

    public struct structConnection
    {
        public SqlConnection SQLConn;
        public DateTime LastTimeAccess;
    }

    public static structConnection[] ArrayConn = new structConnection[100000];
}
