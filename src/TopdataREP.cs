/*
 * Drives clocks through InnerRepPlusSDK. Each public call gets a fresh SDK object from open(),
 * which returns null when the communication parameters are rejected; every caller then returns a
 * neutral value without touching the device. SendUsers runs InsertUsers and then DeleteUsers over
 * the same users array. Each of these builds a list in its SDK object, sends it once, and logs
 * per-entry outcomes through handleEnviarLista; when the send fails, it uses failResults to
 * rewrite the successes it had already recorded. GetEvents reads records one NSR at a time, and
 * decodeAFD turns each line into a JSON entry in offs.
 */
using System;
using Watchdog;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Sdk_Inner_Rep;

namespace lantavex {
	public class TopdataREP : NativeDevice {

        /// <summary>
        /// Return codes that GetInfo, GetTime and SetTime compare against; any other value is taken
        /// as success.
        /// </summary>
        static int AGUARDANDO = 4;
        static int ERRO = 1;

        /// <summary>
        /// Indexed directly by LerStatusPapel's result, so only values 0 through 7 map to text.
        /// </summary>
        string[] status_printer = {
            "sem papel",
            "impresssora inativa",
            "impressora aberta",
            "papel enroscado",
            "~250 marcacoes",
            "~750 marcacoes",
            "~1500 marcacoes",
            "~4000 marcacoes",
        };


        /// <summary>
        /// Passed to DefinirParametrosComunicacao with chave; the config's "cpf" value replaces
        /// this one, while chave has no config key.
        /// </summary>
        private string cpf = "10000000019";
        private string chave = "**AUTENTICACAO**";

        public TopdataREP(JObject c) : base(c) {
            ip = c.GetValue("ip").ToString();
            port = c.GetValue("porta").ToString();
            if (c.ContainsKey("cpf"))
                cpf = c.GetValue("cpf").ToString();

            verboseDEBUG("init: " + ip + ":" + port + "  CPF: " + cpf);
        }

        /// <summary>
        /// Builds a new SDK object for each call. Only the results 6, 1 and 2 from
        /// DefinirParametrosComunicacao reject the setup, with a log line and null; any other value
        /// is accepted. Unlike TopdataOld, a non-numeric port makes int.Parse throw FormatException
        /// instead of falling back to a default.
        /// </summary>
        private InnerRepPlusSDK open() {
            int pars;
            InnerRepPlusSDK innerRep;


            innerRep = new InnerRepPlusSDK();

            // Definir Modelo do Equipamento 0 - Rede 1 - Wifi
            innerRep.DefinirModeloRede(0);

            // Definir parametros de comunicacao
            pars = innerRep.DefinirParametrosComunicacao(cpf, ip, chave, 0);

            // Definir porta de comunicação socket
            innerRep.DefinirPortaComunicacao(int.Parse(port));

            // Validar parametros
            if (pars == 6) {
                verboseERROR("CPF invalido: " + cpf);
                return null;
            } else if (pars == 1) {
                verboseERROR("IP invalido: " + ip);
                return null;
            } else if (pars == 2) {
                verboseERROR("Erro chave: " + chave);
                return null;
            } else {
                verboseDEBUG("Definir parametros OK");
            }

            return innerRep;
        }

        /// <summary>
        /// Turns an inclusion code from either SDK into a result code for AddResult; both adapters
        /// use it. Codes 3 and 14 both give 601, 9 and 12 both give 122, and any unlisted code,
        /// such as 5, gives 600.
        /// </summary>
        public static int GetResIncluirEmpregado(int ret) {
            switch (ret) {
            case 0: return 0;
            case 1: return 602; // Base de dados sem espaço
            case 2: return 603;
            case 3: return 601; // Dados Inválidos
            case 8: return 121; // IP do cartão diferente do equipamento
            case 9: return 122;
            case 10: return 201; // Erro ao incluir cartão de proximidade
            case 11: return 500; // Parâmetros de cartão de proximidade inválidos
            case 12: return 122; // Não usado
            case 14: return 601; // PIS inválido
            case 15: return 101; // Ocorreu um erro durante a comunicação com o cartão
            default: return 600;
            }
        }

        /// <summary>
        /// Called only after a successful list send. It selects each entry with LerResultado(i)
        /// before reading its PIS and status, and it only logs, leaving results as they are. It
        /// returns the count LerQuantidade reports, which the callers print against the number of
        /// users they submitted.
        /// </summary>
        private int handleEnviarLista(InnerRepPlusSDK innerRep, string operacao, JArray results) {
            int count = innerRep.LerQuantidade();
            string msg;
            string pis;
            int status;
            for (var i = 0; i < count; ++i) {
                innerRep.LerResultado(i);
                pis = innerRep.LerPis();
                status = innerRep.LerStatus();

                // The messages for 0x05 and 200 carry no PIS; every message is logged at error
                // level, even a success.
                if (status == 0x00)
                    msg = "PIS: " + pis + " " + operacao + " OK.";
                else if (status == 0x01)
                    msg = "PIS: " + pis + " alteracao OK. (" + operacao + ")";
                else if (status == 0x02)
                    msg = "PIS: " + pis + " base cheia.";
                else if (status == 0x03)
                    msg = "PIS: " + pis + " sem alteracoes.";
                else if (status == 0x04)
                    msg = "PIS: " + pis + " " + operacao + " nao realizada.";
                else if (status == 0x05)
                    msg = "REP sem empregador.";
                else if (status == 0x06)
                    msg = "PIS: " + pis + " Erro " + operacao;
                else if (status == 200)
                    msg = "CPF nao cadastrado.";
                else
                    msg = "PIS: " + pis + " erro desconhecido.";

                verboseERROR(msg);
            }

            return count;
        }

        /// <summary>
        /// Reads "codigo" from config on every call; a non-numeric value makes int.Parse throw.
        /// </summary>
        private void decodeAFD(JArray offs, string line) {
            JObject jobject = new JObject();

            int nsr;
            string tipo, pis, ds;
            int codigo = 0;

            if (config.ContainsKey("codigo"))
                codigo = int.Parse(config.GetValue("codigo").ToString());

            // Characters 0-8 hold the NSR and character 9 the type; a line shorter than ten
            // characters makes Substring throw ArgumentOutOfRangeException.
            nsr = int.Parse(line.Substring(0, 9));
            tipo = line.Substring(9, 1);

            jobject.Add("cod_leitor", codigo);
            jobject.Add("afd", line.Trim());
            jobject.Add("nsr", nsr);

            if (tipo == "3") {
                // For type 3, characters 10-21 are read as DDMMYYYYhhmm and rebuilt as "YYYY-MM-DD
                // hh:mm:00", with seconds always zero. The PIS follows in characters 22-33, so
                // such a line needs at least 34 characters.
                ds = line.Substring(14, 4) + "-" + line.Substring(12, 2) + "-" + line.Substring(10, 2) + " " + line.Substring(18, 2) + ":" + line.Substring(20, 2) + ":00";
                pis = line.Substring(22, 12);

                jobject.Add("pis", pis);
                jobject.Add("datahora", ds);
            }

            offs.Add(jobject);
        }

        /// <summary>
        /// After a failed list send, turns the success results from index first on, which stood
        /// for the users of that list, into failures with code.
        /// </summary>
        private void failResults(JArray results, int first, int code) {
            // Entries before first belong to earlier work and are left alone; entries with
            // non-zero codes, such as the 130 for missing keys, keep their codes.
            for (int i = first; i < results.Count; ++i) {
                if ((int)results[i]["resultado"] == 0) {
                    results[i]["resultado"] = code;
                    results[i]["msg"] = Result.GetMsg(code);
                }
            }
        }

        /// <summary>
        /// True when every key is present; an empty key list yields true.
        /// </summary>
        private bool ContainsKeys(JObject obj, String[] keys) {
            foreach (String s in keys) {
                if (!obj.ContainsKey(s))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 and sends nothing when open() fails or no user reaches the list. Otherwise it
        /// returns the count LerQuantidade reports after the send, not the number of users
        /// submitted.
        /// </summary>
        private int InsertUsers(JArray users, JArray results) {
            InnerRepPlusSDK innerRep;
            int ret, r = 0;

            innerRep = open();
            if (innerRep == null)
                return 0;

            // Inicializar Lista de Empregados
            innerRep.InicializarListaEmpregados();

            String msg;
            // Marks where this call's results start, so failResults rewrites only the entries
            // added below.
            int first = results.Count;

            // Pairs of key and default. The defaults are written into the caller's user object, so
            // a user without "senha" leaves with "senha":"1234". A user without "tipo_operacao"
            // gains "1", which DeleteUsers then skips.
            String[] keyvals = new String[] {
                "nome", null,
                "pis", null,
                "cracha", null,
                "verificar_biometria", "0",
                "tipo_operacao", "1",
                "senha", "1234"
            };
            foreach (JObject user in users) {
                bool exit = false;
                // tipo_operacao "3" marks a deletion, which is left for DeleteUsers to handle; it
                // needs none of the required keys.
                if (user.ContainsKey("tipo_operacao") && user.GetValue("tipo_operacao").ToString() == "3")
                    continue;
                // copia todos os dados de teste para dado real, caso nao exista no objeto.
                // em caso de nao existir o valor default (segundo elemento do key, value)
                for (int i = 0; (i + 1) < keyvals.Length; i += 2) {
                    if (!user.ContainsKey(keyvals[i])) {
                        if (null == keyvals[i + 1]) {
                            // A missing required key records result 130 and skips the user without
                            // adding it to the list.
                            msg = MakeResultMsg(user, "Falha ao incluir", 130);
                            AddResult(user, results, msg, 130);
                            exit = true;
                            break;
                        }

                        user.Add(keyvals[i], keyvals[i + 1]);
                    }
                }
                if (exit)
                    continue;

                String nome = user.GetValue("nome").ToString();
                String senha = user.GetValue("senha").ToString();
                String nomeExibicao = nome;
                String pis = user.GetValue("pis").ToString();
                String cracha = user.GetValue("cracha").ToString();
                String verificar = user.GetValue("verificar_biometria").ToString();

                bool verificarBiometria = true;

                // Normalizes the PIS to eleven characters: longer values keep their last eleven,
                // and shorter ones are left-padded with zeros, so "12345" becomes "00000012345".
                int pisl = pis.Length;

                if (pisl > 11)
                    pis = pis.Substring(pisl - 11);
                else
                    pis = pis.PadLeft(11, '0');

                // Only the exact text "0" turns biometric checking off, whereas TopdataOld needs
                // "1" to turn it on.
                if (verificar == "0")
                    verificarBiometria = false;

                if (nome.Length > 15)
                    nomeExibicao = nome.Substring(0, 15);
                    
                // r counts every user handed to the SDK, including those IncluirEmpregadosLista
                // rejects, and decides below whether the list is sent.
                r++;
                // cracha fills three consecutive arguments; only the display name is cut to 15
                // characters.
                ret = innerRep.IncluirEmpregadosLista(nome, pis, cracha, cracha, cracha, nomeExibicao, senha,
                                                  verificarBiometria);

                // A success here only means the user entered the local list; failResults turns it
                // into 603 if the send fails.
                if (ret == 0) {
                    msg = MakeResultMsg(user, "Inclui", 0);
                    AddResult(user, results, msg, 0);
                    msg = Result.GetMsg(0);
                    verboseDEBUG(msg);
                } else {
                    int res = GetResIncluirEmpregado(ret);
                    msg = MakeResultMsg(user, "Falha ao incluir", res);
                    AddResult(user, results, msg, res);
                    msg = Result.GetMsg(res);
                    verboseDEBUG( msg );
                }
            }

            if (r <= 0)
                return 0;

            // Enviar Lista Individual de Empregados
            ret = innerRep.EnviarListaIndividualEmpregados();
            
            if (ret == 0) {
                msg = handleEnviarLista(innerRep, "inclusao", results).ToString() + "/" + r + " empregados incluidos.";
                verboseINFO(msg);
            } else {
                this.verboseERROR("Erro ao tentar incluir empregados... (" + ret + ")");
                failResults(results, first, 603);
            }

            // r is replaced by the SDK's count after the send, and each entry is selected once
            // more.
            r = innerRep.LerQuantidade();

            for (int i = 0; i < r; ++i) {
                innerRep.LerResultado(i);
            }

            return r;
        }


        /// <summary>
        /// Handles only users carrying both "pis" and tipo_operacao "3"; others get no result here.
        /// A "3" user without "pis" is also skipped by InsertUsers and so gets no result at all.
        /// Returns the number of users submitted, or 0 without sending when open() fails or no user
        /// qualifies.
        /// </summary>
        private int DeleteUsers(JArray users, JArray results) {
            InnerRepPlusSDK innerRep;
            int ret, r = 0;
            string msg = "";

            innerRep = open();
            if (innerRep == null)
                return 0;

            // Inicializar Lista de PIS Empregados para Exclusão
            innerRep.InicializarListaPisEmpregadosExclusao();
            int first = results.Count;

            // Percorrer Todos Empregados da Lista
            foreach (JObject user in users) {
                if (!this.ContainsKeys(user, new string[] { "pis", "tipo_operacao" })) {
                    continue;
                }
                String pis = user.GetValue("pis").ToString();
                String tipo_op = user.GetValue("tipo_operacao").ToString();

                if (tipo_op != "3") {
                    continue;
                }

                r++;

                // Incluir PIS do Empregado na Lista para Exclusão (máx. 50 PIS's na lista por vez)
                ret = innerRep.IncluirPisEmpregadoListaExclusao(pis);
                if (ret == 0) {
                    msg = MakeResultMsg(user, "Exclui", 0);
                    AddResult(user, results, msg, 0);
                    msg = Result.GetMsg(0);
                    verboseDEBUG(msg);
                } else {
                    // An entry the SDK refuses to list records 700 at once; a failed send later
                    // rewrites the listed entries to 700 as well.
                    msg = MakeResultMsg(user, "Falha ao excluir", 700);
                    AddResult(user, results, msg, 700);
                    msg = Result.GetMsg(700);
                    verboseDEBUG(msg);
                }
            }

            if (r <= 0) {
                return 0;
            }

            ret = innerRep.EnviarListaExclusaoEmpregados();

            if (ret == 0) {
                ret = handleEnviarLista(innerRep, "exclusao", results);
                verboseINFO(ret + "/" + r + " empregados excluidos.");
            } else {
                verboseERROR("Erro ao tentar excluir empregados... (" + ret + ")");
                failResults(results, first, 700);
            }

            return r;
        }

        /// <summary>
        /// Returns -1 for a null offs, -2 when open() fails and -3 when an NSR request fails. It
        /// returns 0 after a connection, read or thrown failure, and otherwise the next NSR to
        /// request; de is counted up locally, not taken from the returned line.
        /// </summary>
        override public int GetEvents(JArray offs) {
            int ret, status;
            int de = this.currentNSR;
            string data;

            int count = 0;
            int timeout = 0;

            if (offs == null)
                return -1;

            bool exit = false;

            InnerRepPlusSDK innerRep = this.open();
            if (innerRep == null) {
                return -2;
            }

            verboseINFO("Consulta NSR: " + de);
            while (!exit) {
                // Same limit as TopdataOld: more than ten entries in offs stops reading before the
                // next request.
                if (offs.Count > 10)
                    break;

                try {
                    status = innerRep.SolicitarRegistroNsr( de );
                    if (status != 0) {
                        verboseERROR("Falha ao solicitar NSR: " + de);
                        innerRep.FinalizarLeitura();

                        return -3;
                    }

                    // Advanced right after a successful request, so de already names the following
                    // NSR while this record is read.
                    ++de;

                    status = innerRep.LerStatusColeta();
                    // At most ten one-second waits per record, and timeout is reset afterwards.
                    // When the status is still 1 or lower after the last wait, the record is read
                    // anyway.
                    while (status <= 1 && timeout++ < 10) {
                        // Aguardar conclusão da Coleta de Registro
                        Thread.Sleep(1000);

                        status = innerRep.LerStatusColeta();
                    }
                    timeout = 0;

                    if (status == 0x05) {
                        verboseERROR("Falha coleta (conexao)");
                        de = 0;
                        break;
                    } else if (status == 0x04) {
                        ret = innerRep.LerResultadoColeta();

                        switch (ret) {
                        case 3:
                            verboseWARN("Registro inexistente.");
                            // Result 3 steps de back to the requested NSR, so the returned value
                            // points at the missing record; result 4 returns 0; any other result
                            // keeps de at the next NSR.
                            de--;
                            break;
                        case 4:
                            verboseERROR("Erro ao ler registro.");
                            de = 0;
                            break;
                        default:
                            break;
                        }
                        break;
                    }

                    data = innerRep.LerRegistroLinha();

                    // An empty line ends reading with de already past the requested NSR.
                    if (data == "" || data == null) {
                        verboseERROR("Linha vazia");
                        break;
                    }

                    if (count < 1)
                        innerRep.LerNumSerieRep();

                    decodeAFD(offs, data);

                    count++;

                    // Any status other than 3 goes on to the next NSR; only 3 ends the loop here.
                    if (status == 0x02) {
                        continue;
                    } else if (status == 0x03) {
                        exit = true;
                    }
                } catch (Exception) {
                    verboseERROR("Falha coleta... (thread)");
                    de = 0;
                    break;
                }
            }

            innerRep.FinalizarLeitura();

            if (count > 0)
                verboseDEBUG("offs: " + offs.ToString());

            return de;
        }

        override public void GetInfo(JObject info) {
            InnerRepPlusSDK innerRep;
            int ret;

            innerRep = this.open();
            if (innerRep == null)
                return;

            ret = innerRep.SolicitarStatusPapel();

            // Only ERRO stops before the paper status; any other result goes on to read it.
            if (ret == ERRO)
                return;

            ret = innerRep.LerStatusPapel();
            info.Add("printer", this.status_printer[ret]);

            ret = innerRep.SolicitarInformacoesRep();

            // ERRO and AGUARDANDO leave info with only the printer entry; otherwise firmware,
            // biometric model, status and serial are added.
            if (ret == ERRO) {
            } else if (ret == AGUARDANDO) {
                this.verboseWARN("Aguarda Info...");
            } else {
                info.Add("firmware", innerRep.LerVersaoFirmware());
                info.Add("modelo_biometrico", innerRep.LerModeloBiometrico());
                // Obter Status do Equipamento
                info.Add("status", innerRep.LerStatusRep());
                info.Add("serial", innerRep.LerNumSerieRep());
            }
        }

        override public DateTime GetTime() {
            InnerRepPlusSDK innerRep = this.open();
            if (innerRep == null)
                return DateTime.MinValue;

            int ret = innerRep.SolicitarRelogio();

            if (ret == ERRO) {
                return DateTime.MinValue;
            } else if (ret == AGUARDANDO) {
                this.verboseWARN("Aguarda Time...");
                return DateTime.MinValue;
            } else {
                string dtme = innerRep.LerRelogio();
                // Same clock text format as TopdataOld; a mismatch throws FormatException.
                DateTime dt = DateTime.ParseExact(dtme, "dd/MM/yy HH:mm:ss", new System.Globalization.CultureInfo("pt-BR"));

                return dt;
            }
        }

        override public bool SetTime(int diff) { // Set Date & Time with offset
            InnerRepPlusSDK innerRep;
            int ret;

            innerRep = this.open();
            if (innerRep == null)
                return false;

            // diff is handed to the SDK unchanged as the increment; ERRO and AGUARDANDO return
            // false.
            ret = innerRep.EnviarRelogioComIncremento(diff);

            if (ret == ERRO) {
                return false;
            } else if (ret == AGUARDANDO) {
                this.verboseWARN("Aguarda setTime...");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inclusions run before deletions over the same array. The sum mixes InsertUsers'
        /// device-reported count with DeleteUsers' submitted count.
        /// </summary>
        override public int SendUsers(JArray users, JArray results) {
            // Incluir Empregados na Lista e Enviar
            int count = 0;
            if (users == null)
                return 0;

            count = this.InsertUsers(users, results);

            int delcount = this.DeleteUsers(users, results);

            return count + delcount;
        }

        override public JArray GetUsers() {
            InnerRepPlusSDK innerRep;
            JArray rows = new JArray();

            innerRep = open();
            if (innerRep == null)
                return rows;

            // LerPosicaoEmpregado(i) selects each employee before its fields are read. Each user's
            // nro_cartao holds three objects, in the fixed order LerCartaoBarras, LerCartaoProx,
            // LerTeclado.
            innerRep.InicializarListaEmpregados();
            innerRep.SolicitarListaEmpregados();

            int count = innerRep.LerQtdeEmpregados();

            for (int i = 0; i < count; ++i) {
                JObject juser = new JObject();
                JArray jcards = new JArray();
                JObject jcard, jcard2, jkpass;

                juser.Add("nro_cartao", jcards);
                innerRep.LerPosicaoEmpregado(i);
                juser.Add("nome", innerRep.LerNome());
                juser.Add("nome_exibicao", innerRep.LerNomeExibicao());
                juser.Add("pis", innerRep.LerPis());
                juser.Add("senha", innerRep.LerSenha());

                jcard = new JObject();
                jcard2 = new JObject();
                jkpass = new JObject();

                jcard.Add("nro", innerRep.LerCartaoBarras());
                jcard2.Add("nro", innerRep.LerCartaoProx());
                jkpass.Add("nro", innerRep.LerTeclado());

                jcards.Add(jcard);
                jcards.Add(jcard2);
                jcards.Add(jkpass);

                rows.Add(juser);
            }

            return rows;
        }

        override public int SendBio(JArray users, JArray results) { 

            InnerRepPlusSDK innerRep;

            innerRep = this.open();
            if (innerRep == null)
                return 0;

            return 1;
        }

        /// <summary>
        /// Works in two passes. The first lists every user's PIS and requests the templates once.
        /// The second scans all count entries for each user and attaches a "templates" array with
        /// one or two entries, whose vendor comes from the config's "modelo_biometrico". Returns
        /// the count LerQtdeListaBio reports, not the number matched.
        /// </summary>
        override public int GetBio(JArray users) { // user[x].templates
            InnerRepPlusSDK innerRep;

            innerRep = this.open();
            if (innerRep == null)
                return 0;

            innerRep.InicializarListaBio();

            foreach (JObject juser in users) {
                if (!juser.ContainsKey("pis")) {
                    continue;
                }

                string pis = juser.GetValue("pis").ToString();
                innerRep.IncluirPisEmpregadoListaBio(pis);
            }

            innerRep.SolicitarTemplatesListaBio();

            int count = innerRep.LerQtdeListaBio();

            foreach (JObject juser in users) {
                if (!juser.ContainsKey("pis")) {
                    continue;
                }

                string pis = juser.GetValue("pis").ToString();

                for (int i = 0; i < count; ++i) {
                    innerRep.LerPosicaoListaBio(i);

                    string opis = innerRep.LerPis();

                    if (pis != opis)
                        continue;

                    string template1 = innerRep.LerTemplate();
                    string template2 = innerRep.LerTemplate2();

                    JArray templates = new JArray();
                    // JObject.Add throws ArgumentException when "templates" already exists, as
                    // when two entries share a PIS or the caller's user already carries one.
                    juser.Add("templates", templates);

                    JObject template = new JObject();
                    templates.Add(template);
                    template.Add("template", template1);
                    template.Add("vendor", this.config.GetValue("modelo_biometrico"));

                    if (template2 != null) {
                        template = new JObject();
                        templates.Add(template);
                        template.Add("template", template2);
                        template.Add("vendor", this.config.GetValue("modelo_biometrico"));
                    }
                }
            }

            return count;
        }
    }
}
