// The host's part: does what the game does with the library and no more. It creates the app
// folder, then reads lines "Export arg arg ..." from standard input, calls the DllLaserEngine
// export of that name and prints what it returns. Arguments are split on spaces; a 'quoted arg'
// may hold spaces and '' is empty; doubles are read with the invariant culture.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using LaserService;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Directory.CreateDirectory(Config.Constants.APPDIR + "\\" + Config.Constants.AppName);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = Regex.Matches(line, @"'([^']*)'|(\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                if (words.Length == 0)
                    continue;
                var export = typeof(DllLaserEngine).GetMethod(words[0], BindingFlags.Public | BindingFlags.Static);
                var parameters = export?.GetParameters();
                if (parameters == null || parameters.Length != words.Length - 1)
                {
                    Console.WriteLine(export == null ? "no export " + words[0]
                        : words[0] + " takes " + string.Join(", ", parameters.Select(p => p.ParameterType.Name + " " + p.Name)));
                    continue;
                }
                try
                {
                    var args = parameters.Select((p, i) => p.ParameterType == typeof(double)
                        ? (object)double.Parse(words[i + 1], CultureInfo.InvariantCulture) : words[i + 1]).ToArray();
                    var result = export.Invoke(null, args);
                    if (export.ReturnType != typeof(void))
                        Console.WriteLine(Convert.ToString(result, CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
                }
            }
        }
    }
}
