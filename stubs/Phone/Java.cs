// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO, Java.Util) on the simulated phone.
// The root shell runs nothing on this machine: each command is written to the phone's log, and the
// modem behind it remembers the last network selection mode it was given.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
        public void PrintStackTrace() => Console.Error.WriteLine(this);
    }

    public class Runtime
    {
        static readonly Runtime objRuntime = new Runtime();
        static string strModemSelectionMode = "0";

        public static Runtime GetRuntime() => objRuntime;

        public Process Exec(string[] prog)
        {
            string strCommand = string.Join(" ", prog);
            Phone.Write("exec: " + strCommand);
            Match objMatch = Regex.Match(strCommand, @"AT\+COPS=(\d)");
            if (objMatch.Success)
            {
                strModemSelectionMode = objMatch.Groups[1].Value;
            }
            string strOutput = strCommand.Contains("AT+COPS?") ? "+COPS: " + strModemSelectionMode + "\r\nOK\r\n" : "";
            return new Process { InputStream = new MemoryStream(Encoding.ASCII.GetBytes(strOutput)) };
        }
    }

    public class Process : Object
    {
        public Stream InputStream { get; internal set; }
        /// <summary>
        /// This stub returns 0 at once, unlike Java, where WaitFor blocks until the process ends
        /// and returns its exit value.
        /// </summary>
        public int WaitFor() => 0;
        public Task<int> WaitForAsync() => Task.FromResult(0);
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }

    public class File : Java.Lang.Object
    {
        readonly string strPath;
        public File(string pathname) { strPath = pathname; }
        public bool Exists() => System.IO.File.Exists(strPath) || Directory.Exists(strPath);
        public bool Delete()
        {
            // This stub always returns true, even for a missing file, unlike Java's delete, which
            // returns false when nothing was deleted.
            System.IO.File.Delete(strPath);
            return true;
        }
        public override string ToString() => strPath;
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        readonly Guid objGuid;
        UUID(Guid pobjGuid) { objGuid = pobjGuid; }
        public static UUID FromString(string name) => new UUID(Guid.Parse(name));
        public override string ToString() => objGuid.ToString();
    }
}
