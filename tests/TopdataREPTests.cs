/*
 * Drives the TopdataREP program end to end through the Run helpers. Each test sets up a terminal
 * at its own address, sometimes with starting state such as a clock offset or a cpf, then runs one
 * command and checks the JSON the program returns. Some tests then read the terminal's stored
 * state back with Run.Stored, or point the program at an address with no terminal to see the
 * failure codes.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class TopdataREPTests {

    [Fact]
    public void InfoReadsPaperAndDevice() {
        JToken info = Run.Program("TopdataREP", Run.Terminal("127.0.1.1", "{'papel': 2}"), "info");

        Assert.Equal("impressora aberta", (string)info["printer"]);
        Assert.Equal("01.02.03", (string)info["firmware"]);
        Assert.Equal("00014003750012345", (string)info["serial"]);
    }

    [Fact]
    public void SetTimeMovesTheClockThatTimeReads() {
        string config = Run.Terminal("127.0.1.2", "{'relogio': 600}");

        // 'relogio' 600 puts the terminal clock ten minutes ahead, so the first read is checked
        // against now plus ten minutes. After settime -3 the same clock is expected three hours
        // behind local time.
        Run.Near(DateTime.Now.AddMinutes(10), Run.Program("TopdataREP", config, "time"));
        Assert.True((bool)Run.Program("TopdataREP", config, "settime", "-3"));
        Run.Near(DateTime.Now.AddHours(-3), Run.Program("TopdataREP", config, "time"));
    }

    [Fact]
    public void EventsDecodePunchesAndReturnTheNextNsr() {
        string config = Run.Terminal("127.0.1.3");

        JToken events = Run.Program("TopdataREP", config, "events", "1");
        // Reading from NSR 1 yields records 1 to 3, and the returned nsr of 4 is the one to ask
        // for next.
        Assert.Equal(new[] { 1, 2, 3 }, events["registros"].Select(r => (int)r["nsr"]));
        JToken punch = events["registros"][1];
        Assert.Equal("012345678901", (string)punch["pis"]);
        Assert.Equal("2026-08-03 08:12:00", (string)punch["datahora"]);
        Assert.Equal(7, (int)punch["cod_leitor"]);
        // The first record carries no pis, so not every record is a punch.
        Assert.Null(events["registros"][0]["pis"]);
        Assert.Equal(4, (int)events["nsr"]);

        // Asking again from the returned NSR yields no records and leaves nsr at 4, so polling
        // with that value repeats nothing.
        events = Run.Program("TopdataREP", config, "events", "4");
        Assert.Empty(events["registros"]);
        Assert.Equal(4, (int)events["nsr"]);

        string badCpf = Run.Terminal("127.0.1.4", config: "{'cpf': '123'}");
        // A terminal configured with the cpf '123' makes the read report nsr -2 instead.
        Assert.Equal(-2, (int)Run.Program("TopdataREP", badCpf, "events", "1")["nsr"]);
    }

    [Fact]
    public void SendUsersAddsChangesDeletesAndGoesOnPastAMissingField() {
        string config = Run.Terminal("127.0.1.5");
        string users = Run.Write("rep-users.json", @"[
            { 'nome': 'Bruno Lima', 'pis': '98765432100', 'cracha': '2002' },
            { 'nome': 'Ana Maria Souza', 'pis': '12345678901', 'cracha': '1001' },
            { 'nome': 'Carla', 'cracha': '3' },
            { 'nome': 'Davi', 'pis': '123', 'cracha': '4' },
            { 'nome': 'Ana Maria Souza', 'pis': '12345678901', 'tipo_operacao': '3' }]");

        JToken sent = Run.Program("TopdataREP", config, "sendusers", users);

        // Carla has no pis and gets 130, yet the entries after her are still processed. The other
        // four succeed, which gives quantidade 4.
        Assert.Equal(new[] { 0, 0, 130, 0, 0 }, sent["resultados"].Select(r => (int)r["resultado"]));
        Assert.Equal(4, (int)sent["quantidade"]);
        // The last entry has tipo_operacao 3, so it deletes Ana.
        Assert.StartsWith("Exclui Ana Maria Souza (12345678901)", (string)sent["resultados"][4]["msg"]);
        JArray stored = (JArray)Run.Stored("127.0.1.5")["empregados"];
        // After the delete only Bruno and Davi remain. Davi's three-digit pis is stored
        // left-padded with zeros to eleven digits.
        Assert.Equal(new[] { "98765432100", "00000000123" }, stored.Select(e => (string)e["pis"]));
        Assert.Equal("2002", (string)stored[0]["prox"]);

        string nowhere = Run.Write("config-rep-nowhere.json", "{ 'ip': '127.0.1.99', 'porta': '4370' }");
        sent = Run.Program("TopdataREP", nowhere, "sendusers", users);
        // With no terminal at the address, adds fail with 603 and the delete fails with 700.
        // Carla's missing pis still gives 130, so that check comes before any contact with the
        // terminal.
        Assert.Equal(new[] { 603, 603, 130, 603, 700 }, sent["resultados"].Select(r => (int)r["resultado"]));
    }

    [Fact]
    public void UsersListsEachEmployeeWithItsCards() {
        JToken users = Run.Program("TopdataREP", Run.Terminal("127.0.1.6"), "users");

        JToken ana = Assert.Single(users);
        Assert.Equal("Ana Souza", (string)ana["nome"]);
        Assert.Equal("12345678901", (string)ana["pis"]);
        // Ana's single card number appears three times in her card list.
        Assert.Equal(new[] { "1001", "1001", "1001" }, ana["nro_cartao"].Select(c => (string)c["nro"]));
    }

    [Fact]
    public void BioAttachesTheTemplatesOfKnownEmployees() {
        string users = Run.Write("rep-bio.json", "[{ 'pis': '12345678901' }, { 'pis': '98765432100' }]");

        JToken bio = Run.Program("TopdataREP", Run.Terminal("127.0.1.7"), "bio", users);

        // Only the first pis is known to the terminal, so quantidade is 1. That employee gets two
        // templates, and the other gets no templates field at all.
        Assert.Equal(1, (int)bio["quantidade"]);
        Assert.Equal(new[] { "AwEAAQIDBAUGBwg=", "AwEAAQkKCwwNDg8=" }, bio["empregados"][0]["templates"].Select(t => (string)t["template"]));
        Assert.Equal("1", (string)bio["empregados"][0]["templates"][1]["vendor"]);
        Assert.Null(bio["empregados"][1]["templates"]);
    }
}
