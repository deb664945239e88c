// Stand-in for the Windows directory client (System.DirectoryServices) and the Active Directory behind it,
// which can't be had here: only the members that Service calls, over the accounts in accounts.txt
// (loaded once from the site's bin folder and kept in memory while the service runs).
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        static List<string[]> accounts;
        readonly string path, username, password;
        readonly string[] account;

        public DirectoryEntry(string path, string username, string password)
        {
            this.path = path;
            this.username = username;
            this.password = password;
        }

        internal DirectoryEntry(string path, string[] account) : this(path, null, null)
        {
            this.account = account;
        }

        internal string Domain
        {
            get { return path.Substring(path.IndexOf("//") + 2); }
        }

        internal static string[] Find(string domain, string user)
        {
            lock (typeof(DirectoryEntry))
            {
                if (accounts == null)
                {
                    accounts = new List<string[]>();
                    foreach (string line in File.ReadAllLines(Path.Combine(HttpRuntime.BinDirectory, "accounts.txt")))
                        if (line.Trim().Length > 0 && !line.StartsWith("#"))
                            accounts.Add(line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                }
                bool known = false;
                foreach (string[] a in accounts)
                {
                    if (!String.Equals(a[0], domain, StringComparison.OrdinalIgnoreCase))
                        continue;
                    known = true;
                    if (String.Equals(a[1], user, StringComparison.OrdinalIgnoreCase))
                        return a;
                }
                if (!known)
                    throw new COMException("The server is not operational.");
                return null;
            }
        }

        // Binds with the entry's credentials, as the directory does on first use.
        internal void Bind()
        {
            string[] a = Find(Domain, username);
            lock (typeof(DirectoryEntry))
                if (a == null || a[2] != password)
                    throw new COMException("Logon failure: unknown user name or bad password.");
        }

        public object NativeObject
        {
            get
            {
                Bind();
                return this;
            }
        }

        /// <summary>
        /// The real Invoke calls any named method on the directory object and wraps a failure in
        /// TargetInvocationException. This stub supports only ChangePassword on entries returned by
        /// FindOne, and it throws COMException unwrapped.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "ChangePassword" || account == null)
                throw new NotSupportedException(methodName);
            lock (typeof(DirectoryEntry))
            {
                if (account[2] != (string)args[0])
                    throw new COMException("The specified network password is not correct.");
                account[2] = (string)args[1];
            }
            return null;
        }

        /// <summary>
        /// This is empty, unlike the real method, which saves pending property changes to the
        /// directory; here Invoke has already changed the password in memory.
        /// </summary>
        public void CommitChanges()
        {
        }

        // Holds no connection to release.
        public void Dispose()
        {
        }
    }

    public class DirectorySearcher
    {
        readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        public SearchResult FindOne()
        {
            searchRoot.Bind();
            // Only a (SAMAccountName=...) filter is understood, and any other filter finds
            // nothing, whereas the real searcher runs whatever filter it is given.
            Match m = Regex.Match(Filter, @"^\(SAMAccountName=(.*)\)$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return null;
            string user = Regex.Replace(m.Groups[1].Value, @"\\([0-9a-fA-F]{2})", e => ((char)Convert.ToInt32(e.Groups[1].Value, 16)).ToString());
            string[] a = DirectoryEntry.Find(searchRoot.Domain, user);
            return a == null ? null : new SearchResult(new DirectoryEntry("LDAP://" + searchRoot.Domain + "/CN=" + a[1], a));
        }
    }

    public class SearchResult
    {
        readonly DirectoryEntry entry;

        internal SearchResult(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return entry;
        }
    }
}
