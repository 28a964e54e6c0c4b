using System;
using Newtonsoft.Json.Linq;

namespace Watchdog {
    /// <summary>
    /// Base class of the device adapters. Keeps the config, the terminal's address and the NSR
    /// that GetEvents starts from, logs to standard error and builds the per-user results. The
    /// operations a terminal family lacks answer "not supported".
    /// </summary>
    public abstract class NativeDevice {

        protected JObject config;
        public string ip;
        public string port;

        /// <summary>
        /// The NSR that GetEvents reads from, set by the caller.
        /// </summary>
        public int currentNSR;

        public NativeDevice(JObject c) {
            config = c;
        }

        private void verbose(string level, string msg) {
            Console.Error.WriteLine(level + " " + GetType().Name + " " + ip + ": " + msg);
        }

        public void verboseDEBUG(string msg) {
            verbose("DEBUG", msg);
        }

        public void verboseINFO(string msg) {
            verbose("INFO", msg);
        }

        public void verboseWARN(string msg) {
            verbose("WARN", msg);
        }

        public void verboseERROR(string msg) {
            verbose("ERROR", msg);
        }

        /// <summary>
        /// Adds one result for user to results: its "pis", the code as "resultado", and "msg".
        /// </summary>
        public void AddResult(JObject user, JArray results, string msg, int code) {
            JObject result = new JObject();
            result.Add("pis", user.GetValue("pis"));
            result.Add("resultado", code);
            result.Add("msg", msg);
            results.Add(result);
        }

        public void AddResult(JObject user, JArray results, int code) {
            AddResult(user, results, Result.GetMsg(code), code);
        }

        /// <summary>
        /// Builds a line such as "Falha ao incluir Ana (12345678901): Dados inválidos".
        /// </summary>
        public string MakeResultMsg(JObject user, string operacao, int code) {
            return operacao + " " + user.GetValue("nome") + " (" + user.GetValue("pis") + "): " + Result.GetMsg(code);
        }

        public abstract void GetInfo(JObject info);

        public abstract DateTime GetTime();

        /// <summary>
        /// Sets the terminal clock; diff is an offset in hours.
        /// </summary>
        public abstract bool SetTime(int diff);

        /// <summary>
        /// Adds the records from currentNSR to offs and returns the next NSR to request.
        /// </summary>
        public virtual int GetEvents(JArray offs) {
            return -1;
        }

        public virtual int SendUsers(JArray users, JArray results) {
            return 1;
        }

        public virtual JArray GetUsers() {
            return new JArray();
        }

        public virtual int SendBio(JArray users, JArray results) {
            return 1;
        }

        /// <summary>
        /// Attaches "templates" to each user found on the terminal and returns their count.
        /// </summary>
        public virtual int GetBio(JArray users) {
            return 0;
        }

        /// <summary>
        /// Moves the terminal to newip; 0 on success.
        /// </summary>
        public virtual int SetIP(string newip) {
            return -1;
        }
    }
}
