// Stand-in for the terminal itself, shared by the SDK stand-ins in this folder: the terminal at an
// ip is one JSON file, <ip>.json, in the folder named by the environment variable STUB_DEVICES
// (default stubs/devices). With no file for an ip, no terminal answers there.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Stubs {
    public class Terminal {

        public readonly JObject data;
        private readonly string path;

        private Terminal(string path) {
            this.path = path;
            data = JObject.Parse(File.ReadAllText(path));
        }

        private static string PathOf(string ip) {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_DEVICES") ?? "stubs/devices", ip + ".json");
        }

        /// <summary>
        /// The terminal at ip, or null when none answers there.
        /// </summary>
        public static Terminal At(string ip) {
            string path = PathOf(ip);
            return File.Exists(path) ? new Terminal(path) : null;
        }

        public void Save() {
            File.WriteAllText(path, data.ToString());
        }

        public void MoveTo(string newip) {
            File.Move(path, PathOf(newip));
        }

        public string Text(string key) {
            return (string)data[key];
        }

        /// <summary>
        /// The terminal clock: the host clock plus "relogio" seconds.
        /// </summary>
        public DateTime Clock {
            get { return DateTime.Now.AddSeconds((double?)data["relogio"] ?? 0); }
            set {
                data["relogio"] = Math.Round((value - DateTime.Now).TotalSeconds);
                Save();
            }
        }

        /// <summary>
        /// The clock as the REP families give it, "dd/MM/yy HH:mm:ss".
        /// </summary>
        public string RepClock {
            get { return Clock.ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture); }
        }

        public JArray Afd {
            get { return (JArray)data["afd"] ?? new JArray(); }
        }

        /// <summary>
        /// The position of the AFD line with that NSR (its first nine columns), or -1.
        /// </summary>
        public int LineOf(int nsr) {
            return Afd.Select(l => int.Parse(((string)l).Substring(0, 9))).ToList().IndexOf(nsr);
        }

        /// <summary>
        /// The REP read status of an AFD line: 2 when later lines follow, 3 for the last, 4 when
        /// no line was found.
        /// </summary>
        public int ReadStatus(int line) {
            if (line < 0)
                return 4;
            return line < Afd.Count - 1 ? 2 : 3;
        }

        public JArray Employees {
            get {
                if (data["empregados"] == null)
                    data["empregados"] = new JArray();
                return (JArray)data["empregados"];
            }
        }

        public JObject Employee(string pis) {
            return Employees.Children<JObject>().FirstOrDefault(e => (string)e["pis"] == pis);
        }

        /// <summary>
        /// True for an IPv4 address in four dotted numbers, each up to 255.
        /// </summary>
        public static bool IsAddress(string ip) {
            return Regex.IsMatch(ip, @"^(\d{1,3})(\.\d{1,3}){3}$") && ip.Split('.').All(b => int.Parse(b) <= 255);
        }

        /// <summary>
        /// Checks an employee the way the terminal does: 14 when the PIS is not all digits, 3 when
        /// the name is empty, else 0.
        /// </summary>
        public static int Check(string nome, string pis) {
            if (string.IsNullOrEmpty(pis) || !pis.All(char.IsDigit))
                return 14;
            return string.IsNullOrEmpty(nome) ? 3 : 0;
        }

        /// <summary>
        /// Adds the employee, or replaces the fields of the one with the same PIS; 0 when added,
        /// 1 when replaced. The caller saves.
        /// </summary>
        public int Store(JObject employee) {
            JObject old = Employee((string)employee["pis"]);
            if (old == null) {
                Employees.Add(employee);
                return 0;
            }
            old.Merge(employee);
            return 1;
        }
    }
}
