using Newtonsoft.Json.Linq;

namespace lantavex {
    /// <summary>
    /// A ZK terminal, reached through zkemkeeper's CZKEMClass.
    /// </summary>
    public class ZKDevice : ZK {

        public ZKDevice(JObject c) : base(c) {
            czk = new zkemkeeper.CZKEMClass();
        }
    }
}
