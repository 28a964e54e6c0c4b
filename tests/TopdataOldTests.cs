/*
 * Drives the TopdataOld adapter end to end through Run.Program on the sample terminal file. Each
 * test uses its own ip, so terminal files never collide when classes run in parallel. The tests
 * check info, the clock, event reading and sendusers, both in the printed JSON and in the terminal
 * file stored afterwards.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class TopdataOldTests {

    [Fact]
    public void InfoTellsWhichPrinterLacksPaper() {
        Assert.Equal("Impressora 2 sem papel", (string)Run.Program("TopdataOld", Run.Terminal("127.0.2.1"), "info")["status"]);
        Assert.Equal("Impressora 1 sem papel", (string)Run.Program("TopdataOld", Run.Terminal("127.0.2.2", "{'impressora1': 0}"), "info")["status"]);
    }

    [Fact]
    public void SetTimeBringsTheClockThatTimeReadsToTheHost() {
        // A "relogio" of -7200 seconds puts the terminal two hours behind the host; Run.Near
        // allows 60 seconds either way.
        string config = Run.Terminal("127.0.2.3", "{'relogio': -7200}");

        Run.Near(DateTime.Now.AddHours(-2), Run.Program("TopdataOld", config, "time"));
        Assert.True((bool)Run.Program("TopdataOld", config, "settime", "0"));
        Run.Near(DateTime.Now, Run.Program("TopdataOld", config, "time"));
    }

    [Fact]
    public void EventsReadToTheLastRecordAndReturnTheNextNsr() {
        string config = Run.Terminal("127.0.2.4");

        JToken events = Run.Program("TopdataOld", config, "events", "1");
        Assert.Equal(new[] { "1", "2", "3" }, events["registros"].Select(r => (string)r["nsr"]));
        Assert.Equal("012345678901", (string)events["registros"][1]["pis"]);
        Assert.Equal(4, (int)events["nsr"]);

        // Asking again from the returned NSR must give no records and the same NSR 4, so a caller
        // can poll without losing or repeating records.
        events = Run.Program("TopdataOld", config, "events", "4");
        Assert.Empty(events["registros"]);
        Assert.Equal(4, (int)events["nsr"]);
    }

    [Fact]
    public void SendUsersIncludesEachValidUser() {
        // The config's port is not a number, and the run must still exit with 0.
        string config = Run.Terminal("127.0.2.5", config: "{'porta': 'x'}");
        string users = Run.Write("old-users.json", @"[
            { 'nome': 'Bruno Lima', 'pis': '98765432100', 'cracha': '2002', 'verificar_biometria': '1' },
            { 'nome': 'Carla', 'pis': '11122233344' },
            { 'nome': 'Davi', 'pis': '12A45', 'cracha': '4' }]");

        JToken sent = Run.Program("TopdataOld", config, "sendusers", users);

        Assert.Equal(1, (int)sent["quantidade"]);
        // Results come in input order: Bruno is included (0), Carla gets 130 and Davi, whose PIS
        // has a letter, gets 601; quantidade counts only the included user.
        Assert.Equal(new[] { 0, 130, 601 }, sent["resultados"].Select(r => (int)r["resultado"]));
        JArray stored = (JArray)Run.Stored("127.0.2.5")["empregados"];
        Assert.Equal(new[] { "12345678901", "98765432100" }, stored.Select(e => (string)e["pis"]));
        // The input's "1" must end up stored as a boolean true.
        Assert.True((bool)stored[1]["verificar_biometria"]);
    }
}
