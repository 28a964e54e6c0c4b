/*
 * Runs the ZKDevice program against terminals set up by Run.Terminal and checks its JSON output
 * for device info, the clock and an address change. It also calls lantavex.ZK.GetErrorMessage
 * directly to check how error codes map to text.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class ZKTests {

    [Fact]
    public void InfoReadsEveryFieldAndOnlyTheSdkWithNoTerminal() {
        JToken info = Run.Program("ZKDevice", Run.Terminal("127.0.3.1"), "info");

        Assert.Equal("stand-in 1.0", (string)info["sdk"]);
        Assert.Equal("01.02.03", (string)info["Firmver"]);
        Assert.Equal("00:17:61:00:00:01", (string)info["Mac"]);
        Assert.Equal("ZLM60_TFT", (string)info["Platform"]);
        Assert.Equal("00014003750012345", (string)info["SN"]);
        Assert.Equal("ZK", (string)info["Producter"]);
        Assert.Equal("K40", (string)info["DeviceName"]);
        Assert.Equal("2025-03-14 10:20:00", (string)info["ProductTime"]);

        string nowhere = Run.Write("config-nowhere.json", "{ 'ip': '127.0.3.99', 'porta': '4370' }");
        // With nothing at the address, info still reports the sdk field and no other field.
        Assert.Equal(new[] { "sdk" }, ((JObject)Run.Program("ZKDevice", nowhere, "info")).Properties().Select(p => p.Name));
    }

    [Fact]
    public void SetTimeShiftsTheClockThatTimeReads() {
        string config = Run.Terminal("127.0.3.2", "{'relogio': 300}");

        // 'relogio' 300 sets the clock five minutes ahead. settime -3 then moves it to three hours
        // behind local time.
        Run.Near(DateTime.Now.AddMinutes(5), Run.Program("ZKDevice", config, "time"));
        Assert.True((bool)Run.Program("ZKDevice", config, "settime", "-3"));
        Run.Near(DateTime.Now.AddHours(-3), Run.Program("ZKDevice", config, "time"));
    }

    [Fact]
    public void SetIPMovesTheTerminalAndTheConfig() {
        string config = Run.Terminal("127.0.3.3");

        // An address with only three parts is rejected with -1, and the config file keeps its old
        // ip.
        Assert.Equal(-1, (int)Run.Program("ZKDevice", config, "setip", "127.0.3"));
        Assert.Equal("127.0.3.3", (string)JObject.Parse(File.ReadAllText(config))["ip"]);
        Assert.Equal(0, (int)Run.Program("ZKDevice", config, "setip", "127.0.3.4"));

        // On success the config file is rewritten with the new ip, and the terminal answers at the
        // new address. The device file for the old address no longer exists.
        Assert.Equal("127.0.3.4", (string)JObject.Parse(File.ReadAllText(config))["ip"]);
        Assert.Equal("K40", (string)Run.Program("ZKDevice", config, "info")["DeviceName"]);
        Assert.False(File.Exists(Path.Combine(Run.Devices, "127.0.3.3.json")));
    }

    [Fact]
    public void GetErrorMessageMapsKnownCodesAndCallsTheRestUnknown() {
        // Codes with a known meaning map to their text, and any other code, such as 3, gives
        // Unknown.
        Assert.Equal("Device is busy", lantavex.ZK.GetErrorMessage(-201));
        Assert.Equal("Parameter error", lantavex.ZK.GetErrorMessage(4));
        Assert.Equal("Unknown", lantavex.ZK.GetErrorMessage(3));
    }
}
