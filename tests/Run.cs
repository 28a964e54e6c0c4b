using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Runs the program's entry against terminal files in one STUB_DEVICES folder for the whole run;
/// each test gives its own ip, since xunit runs the classes in parallel.
/// </summary>
static class Run {

    public static readonly string Devices = Path.Combine(Path.GetTempPath(), "watchdog-" + Guid.NewGuid());

    static Run() {
        Directory.CreateDirectory(Devices);
        Environment.SetEnvironmentVariable("STUB_DEVICES", Devices);
    }

    /// <summary>
    /// Puts the shipped sample terminal at ip, with the keys of change replaced, and returns a
    /// config file for it.
    /// </summary>
    public static string Terminal(string ip, string change = "{}", string config = "{}") {
        JObject terminal = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "127.0.0.1.json")));
        terminal.Merge(JObject.Parse(change));
        File.WriteAllText(Path.Combine(Devices, ip + ".json"), terminal.ToString());
        JObject c = new JObject { { "ip", ip }, { "porta", "4370" }, { "codigo", 7 }, { "modelo_biometrico", "1" } };
        c.Merge(JObject.Parse(config));
        return Write("config-" + ip + ".json", c.ToString());
    }

    public static string Write(string name, string json) {
        string path = Path.Combine(Devices, name);
        File.WriteAllText(path, json);
        return path;
    }

    public static JObject Stored(string ip) {
        return JObject.Parse(File.ReadAllText(Path.Combine(Devices, ip + ".json")));
    }

    public static JToken Program(params string[] args) {
        StringWriter output = new StringWriter();
        Assert.Equal(0, Watchdog.Program.Run(args, output));
        return JToken.Parse(output.ToString());
    }

    public static void Near(DateTime expected, JToken time) {
        Assert.InRange(((DateTime)time - expected).TotalSeconds, -60, 60);
    }
}
