// Stand-in for the vendor's InnerRepPlusSDK, a Windows-only DLL that no registry serves. It holds
// only the members TopdataREP calls and works on the terminal file of Terminal.cs. Requests
// return 1 (ERRO) when no terminal answers at the ip, else 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Sdk_Inner_Rep {
    public class InnerRepPlusSDK {

        private string ip;
        private int modelo, porta;
        private Terminal terminal;

        /// <summary>
        /// The AFD line that the last SolicitarRegistroNsr found, or -1.
        /// </summary>
        private int linha = -1;
        private JArray fila = new JArray();
        private JArray resultados = new JArray();
        private List<string> pisBio = new List<string>();
        private List<JObject> lista = new List<JObject>();

        /// <summary>
        /// The result, employee or template that the Ler... calls read.
        /// </summary>
        private JObject atual = new JObject();

        public void DefinirModeloRede(int modelo) {
            this.modelo = modelo;
        }

        public void DefinirPortaComunicacao(int porta) {
            this.porta = porta;
        }

        public int DefinirParametrosComunicacao(string cpf, string ip, string chave, int x) {
            this.ip = ip;
            if (!Regex.IsMatch(cpf, @"^\d{11}$"))
                return 6;
            if (!Terminal.IsAddress(ip))
                return 1;
            return string.IsNullOrEmpty(chave) ? 2 : 0;
        }

        private int Solicitar() {
            terminal = Terminal.At(ip);
            return terminal == null ? 1 : 0;
        }

        public int SolicitarRegistroNsr(int nsr) {
            if (Solicitar() != 0)
                return 1;
            linha = terminal.LineOf(nsr);
            return 0;
        }

        public int LerStatusColeta() {
            if (terminal == null)
                return 5;
            return terminal.ReadStatus(linha);
        }

        public int LerResultadoColeta() {
            return 3;
        }

        public string LerRegistroLinha() {
            return (string)terminal.Afd[linha];
        }

        public void FinalizarLeitura() {
            linha = -1;
        }

        public int SolicitarStatusPapel() {
            return Solicitar();
        }

        public int LerStatusPapel() {
            return (int)terminal.data["papel"];
        }

        public int SolicitarInformacoesRep() {
            return Solicitar();
        }

        public string LerVersaoFirmware() {
            return terminal.Text("firmware");
        }

        public string LerModeloBiometrico() {
            return terminal.Text("modelo_biometrico");
        }

        public string LerStatusRep() {
            return terminal.Text("status");
        }

        public string LerNumSerieRep() {
            return terminal.Text("serial");
        }

        public int SolicitarRelogio() {
            return Solicitar();
        }

        public string LerRelogio() {
            return terminal.RepClock;
        }

        /// <summary>
        /// Sets the terminal clock to the host clock plus diff hours.
        /// </summary>
        public int EnviarRelogioComIncremento(int diff) {
            if (Solicitar() != 0)
                return 1;
            terminal.Clock = DateTime.Now.AddHours(diff);
            return 0;
        }

        public void InicializarListaEmpregados() {
            fila = new JArray();
        }

        public int IncluirEmpregadosLista(string nome, string pis, string barras, string prox, string teclado,
                                          string nomeExibicao, string senha, bool verificarBiometria) {
            int ret = Terminal.Check(nome, pis);
            if (ret == 0)
                fila.Add(new JObject { { "nome", nome }, { "nome_exibicao", nomeExibicao }, { "pis", pis }, { "senha", senha },
                                       { "barras", barras }, { "prox", prox }, { "teclado", teclado },
                                       { "verificar_biometria", verificarBiometria } });
            return ret;
        }

        /// <summary>
        /// Stores the queued employees: status 0 for a new PIS, 1 for one that replaced the
        /// employee with the same PIS.
        /// </summary>
        public int EnviarListaIndividualEmpregados() {
            if (Solicitar() != 0)
                return 1;
            resultados = new JArray();
            foreach (JObject empregado in fila)
                resultados.Add(new JObject { { "pis", empregado["pis"] }, { "status", terminal.Store(empregado) } });
            terminal.Save();
            return 0;
        }

        public void InicializarListaPisEmpregadosExclusao() {
            fila = new JArray();
        }

        public int IncluirPisEmpregadoListaExclusao(string pis) {
            fila.Add(pis);
            return 0;
        }

        /// <summary>
        /// Removes the queued PIS: status 0, or 4 when the terminal has no such PIS.
        /// </summary>
        public int EnviarListaExclusaoEmpregados() {
            if (Solicitar() != 0)
                return 1;
            resultados = new JArray();
            foreach (string pis in fila) {
                JObject empregado = terminal.Employee(pis);
                empregado?.Remove();
                resultados.Add(new JObject { { "pis", pis }, { "status", empregado == null ? 4 : 0 } });
            }
            terminal.Save();
            return 0;
        }

        public int LerQuantidade() {
            return resultados.Count;
        }

        public void LerResultado(int i) {
            atual = (JObject)resultados[i];
        }

        public int LerStatus() {
            return (int)atual["status"];
        }

        public string LerPis() {
            return (string)atual["pis"];
        }

        public int SolicitarListaEmpregados() {
            int ret = Solicitar();
            lista = ret == 0 ? terminal.Employees.Children<JObject>().ToList() : new List<JObject>();
            return ret;
        }

        public int LerQtdeEmpregados() {
            return lista.Count;
        }

        public void LerPosicaoEmpregado(int i) {
            atual = lista[i];
        }

        public string LerNome() {
            return (string)atual["nome"];
        }

        public string LerNomeExibicao() {
            return (string)atual["nome_exibicao"];
        }

        public string LerSenha() {
            return (string)atual["senha"];
        }

        public string LerCartaoBarras() {
            return (string)atual["barras"];
        }

        public string LerCartaoProx() {
            return (string)atual["prox"];
        }

        public string LerTeclado() {
            return (string)atual["teclado"];
        }

        public void InicializarListaBio() {
            pisBio.Clear();
        }

        public void IncluirPisEmpregadoListaBio(string pis) {
            pisBio.Add(pis);
        }

        /// <summary>
        /// Gathers the stored employees, among those named, that have templates.
        /// </summary>
        public int SolicitarTemplatesListaBio() {
            int ret = Solicitar();
            lista = ret != 0 ? new List<JObject>() : terminal.Employees.Children<JObject>()
                .Where(e => pisBio.Contains((string)e["pis"]) && e["templates"] is JArray t && t.Count > 0).ToList();
            return ret;
        }

        public int LerQtdeListaBio() {
            return lista.Count;
        }

        public void LerPosicaoListaBio(int i) {
            atual = lista[i];
        }

        public string LerTemplate() {
            return (string)atual["templates"][0];
        }

        public string LerTemplate2() {
            JArray templates = (JArray)atual["templates"];
            return templates.Count > 1 ? (string)templates[1] : null;
        }
    }
}
