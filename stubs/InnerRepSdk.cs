// Stand-in for the vendor's InnerRepSdk, the Windows-only DLL of the older REP family that no
// registry serves. It holds only the members TopdataOld calls and works on the terminal file of
// Terminal.cs. Requests return 1 when no terminal answers at the ip, else 0.
using System;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Sdk_Inner_Rep {
    public class InnerRepSdk {

        private string ip, auth;
        private int modelo, porta;
        private Terminal terminal;

        /// <summary>
        /// The AFD line that the last SolicitaRegistroDoNsr found, or -1.
        /// </summary>
        private int linha = -1;

        public void DefineModeloRede(int modelo) {
            this.modelo = modelo;
        }

        public void DefineParametrosComunicacao(string ip, string auth) {
            this.ip = ip;
            this.auth = auth;
        }

        public void DefinePortaComunicacao(int porta) {
            this.porta = porta;
        }

        private int Solicita() {
            terminal = Terminal.At(ip);
            return terminal == null ? 1 : 0;
        }

        public int SolicitaRegistroDoNsr(int nsr) {
            if (Solicita() != 0)
                return 1;
            linha = terminal.LineOf(nsr);
            return 0;
        }

        public int RecebeStatusLeitura() {
            return terminal.ReadStatus(linha);
        }

        public int RecebeResultadoLeitura() {
            return 4;
        }

        public string LeLinhaDoRegistro() {
            return (string)terminal.Afd[linha];
        }

        public void FinalizaLeitura() {
            linha = -1;
        }

        public int SolicitaStatusPapel() {
            return Solicita();
        }

        public int LeStatusImpressora1() {
            return (int)terminal.data["impressora1"];
        }

        public int LeStatusImpressora2() {
            return (int)terminal.data["impressora2"];
        }

        public int SolicitaRelogio() {
            return Solicita();
        }

        public string LeRelogio() {
            return terminal.RepClock;
        }

        /// <summary>
        /// Sets the terminal clock to the host clock.
        /// </summary>
        public int EnviaRelogio() {
            if (Solicita() != 0)
                return 1;
            terminal.Clock = DateTime.Now;
            return 0;
        }

        /// <summary>
        /// Includes the employee in the terminal's list, added or replacing the one with the same
        /// PIS, and saves the terminal.
        /// </summary>
        public int IncluiEmpregadoLista(string nome, string pis, string cracha, string nomeExibicao, bool x,
                                        string senha, bool verificarBiometria) {
            int ret = Terminal.Check(nome, pis);
            if (ret != 0)
                return ret;
            if (Solicita() != 0)
                return 1;
            terminal.Store(new JObject { { "nome", nome }, { "nome_exibicao", nomeExibicao }, { "pis", pis }, { "senha", senha },
                                         { "barras", cracha }, { "verificar_biometria", verificarBiometria } });
            terminal.Save();
            return 0;
        }
    }
}
