/*
 * Reads a device class, a config file, a command and an optional argument from the command line,
 * builds the matching NativeDevice adapter from the parsed config, runs one of its operations and
 * writes the result as indented JSON. Run takes the writer so that tests can capture the output,
 * while Main passes standard output. Any bad input ends in Usage, which prints to standard error,
 * returns exit code 2 and writes nothing to the output. Only setip changes a file of the caller:
 * the config, and only after the device reports 0.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lantavex;

namespace Watchdog {
    /// <summary>
    /// The start: creates lantavex.&lt;Classe&gt; from a config file, runs one command and prints
    /// its result as JSON on standard output.
    /// </summary>
    public static class Program {

        const string USAGE = "uso: Watchdog <TopdataREP|TopdataOld|ZKDevice> <config.json> <comando> [arg]\n"
            + "comandos: info | time | settime <diff> | events <nsr> | users | sendusers <users.json>\n"
            + "          | bio <users.json> | sendbio <users.json> | setip <ip>";

        /// <summary>
        /// Commands that need args[3], the argument after the command.
        /// </summary>
        static readonly string[] WITH_ARG = { "settime", "events", "sendusers", "bio", "sendbio", "setip" };

        public static int Main(string[] args) {
            return Run(args, Console.Out);
        }

        public static int Run(string[] args, TextWriter output) {
            string cmd = args.Length > 2 ? args[2] : null;
            string arg = args.Length > 3 ? args[3] : null;
            // This check comes before the config is read, so a missing command or argument exits
            // with 2 without touching any file; an unknown command is caught only at the second
            // switch.
            if (cmd == null || (arg == null && Array.IndexOf(WITH_ARG, cmd) >= 0))
                return Usage();

            // A missing or malformed config file throws here rather than giving the usage text.
            JObject config = JObject.Parse(File.ReadAllText(args[1]));
            NativeDevice device;
            switch (args[0]) {
            case "TopdataREP": device = new TopdataREP(config); break;
            case "TopdataOld": device = new TopdataOld(config); break;
            case "ZKDevice": device = new ZKDevice(config); break;
            default: return Usage();
            }

            JToken result;
            JArray users, results = new JArray();
            switch (cmd) {
            case "info":
                JObject info = new JObject();
                device.GetInfo(info);
                result = info;
                break;
            case "time":
                result = device.GetTime();
                break;
            case "settime":
                result = device.SetTime(int.Parse(arg));
                break;
            case "events":
                // GetEvents reads from currentNSR, so it must be set before the call.
                device.currentNSR = int.Parse(arg);
                JArray offs = new JArray();
                int nsr = device.GetEvents(offs);
                // The returned nsr is the one to ask for next, as the tests show: events 1 over
                // records 1 to 3 gives nsr 4.
                result = new JObject { { "registros", offs }, { "nsr", nsr } };
                break;
            case "users":
                result = device.GetUsers();
                break;
            case "sendusers":
                users = JArray.Parse(File.ReadAllText(arg));
                result = new JObject { { "quantidade", device.SendUsers(users, results) }, { "resultados", results } };
                break;
            case "bio":
                users = JArray.Parse(File.ReadAllText(arg));
                int count = device.GetBio(users);
                result = new JObject { { "empregados", users }, { "quantidade", count } };
                break;
            case "sendbio":
                users = JArray.Parse(File.ReadAllText(arg));
                result = new JObject { { "quantidade", device.SendBio(users, results) }, { "resultados", results } };
                break;
            case "setip":
                int ret = device.SetIP(arg);
                if (ret == 0) {
                    // The config is rewritten so that later runs reach the terminal at its new
                    // address; on any nonzero result it stays as it was.
                    config["ip"] = arg;
                    File.WriteAllText(args[1], config.ToString());
                }
                result = ret;
                break;
            default:
                return Usage();
            }

            output.WriteLine(result.ToString(Formatting.Indented));
            return 0;
        }

        static int Usage() {
            Console.Error.WriteLine(USAGE);
            return 2;
        }
    }
}
