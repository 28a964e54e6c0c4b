/*
 * Drives a clock through InnerRepSdk for NativeDevice; each public call builds its own SDK object
 * with open(), so no connection state is kept between calls. GetEvents requests one NSR at a time,
 * starting at currentNSR, polls each read until its status settles, and appends decoded lines to
 * offs. SendUsers packs the adapter, the results array and one shared SDK object into an array and
 * hands each user to sendUsersIter.
 */
using System;
using Watchdog;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Sdk_Inner_Rep;

namespace lantavex {
	/// <summary>
	/// Adapter for the older REP family built on InnerRepSdk. SendUsers passes each user through
	/// sendUsersIter and returns how many were included. Biometrics and the user list are not
	/// implemented: SendBio returns 1, GetUsers returns an empty list and GetBio returns 0.
	/// </summary>
	public class TopdataOld : NativeDevice {

        /// <summary>
        /// Sent as the authentication text in open(); the config's "auth" value replaces it when
        /// present.
        /// </summary>
        private string auth = "**AUTENTICACAO**";

        /// <summary>
        /// JObject.GetValue returns null for a missing key, so a config without "ip" or "porta"
        /// throws NullReferenceException here.
        /// </summary>
        public TopdataOld (JObject c) : base (c) {
            ip = c.GetValue("ip").ToString();
            port = c.GetValue("porta").ToString();
            if (c.ContainsKey("auth"))
                auth = c.GetValue("auth").ToString();

            verboseDEBUG("init: " + ip + ":" + port);
        }

        /// <summary>
        /// When the port text does not parse, the error is logged and the default 54999 is used.
        /// </summary>
        public InnerRepSdk open () {
            InnerRepSdk innerRep;
            int portNumber = 54999;

			innerRep = new InnerRepSdk();
            // TryParse leaves 0 in portNumber on failure, which is why the default is set again; a
            // port of "abc" ends up as 54999.
            if (!int.TryParse(port, out portNumber)) {
                portNumber = 54999;
                this.verboseERROR("Falha ao tentar definir porta: " + port + " (default: " + portNumber + ")");
            }
			innerRep.DefineModeloRede(1);
            innerRep.DefineParametrosComunicacao(ip, auth);
            innerRep.DefinePortaComunicacao(portNumber);

            return innerRep;
        }

        /// <summary>
        /// Returns the next NSR to request after a record is read. When a status-4 stop or a poll
        /// timeout ends the loop, it returns the requested NSR unadvanced. It returns -1 when the
        /// request fails.
        /// </summary>
        override public int GetEvents (JArray offs) {
            InnerRepSdk innerRep = this.open();
            int ret;
            int timeout = 200;
            string data;
            int status = 0;
            bool exit = false;
            int de = this.currentNSR;
            int j, count;
            int firstNSR = de;

            count = 0;
            for (; !exit; ++de) {
                // Checked before each request, so a call that starts with an empty offs adds at
                // most eleven entries.
                if (offs.Count > 10)
                    break;

                ret = innerRep.SolicitaRegistroDoNsr(de);
                if (ret != 0) {
                    verboseWARN(ret + " Erro ao tentar recuperar nsr.");
                    innerRep.FinalizaLeitura();

                    return -1;
                }

                status = innerRep.RecebeStatusLeitura();
                // Up to 200 polls 40 ms apart, about eight seconds per record, while the status
                // stays below 2.
                for (j=0; status < 2 && j < timeout; ++j) {
                    Thread.Sleep(40);
                    status = innerRep.RecebeStatusLeitura();
                }
                if (status < 2) {
                    verboseWARN("Coleta timeout.");

                    break;
                }

                // Status 4 ends the loop whatever RecebeResultadoLeitura returns.
                if( status == 4 ) {
                    int leit_stat = innerRep.RecebeResultadoLeitura();
                    switch(leit_stat){
                        case 4:
                            if (de == firstNSR) {
                                verboseWARN("ERRO");
                            } else {
                                exit = true;
                            }
                            break;

                        default:
                            break;
                        }
                    break;
                }

                data = innerRep.LeLinhaDoRegistro();

                if (data != "" && data != null) {
                    JObject jobject = new JObject();
                    jobject.Add("afd", data);
                    // The first nine characters are the record's NSR; de is set to it so the loop
                    // header's ++de follows the device's numbering. Only lines whose tenth
                    // character is '3' get a "pis", the 12 characters from index 22.
                    jobject.Add("nsr", int.Parse(data.Substring(0, 9)).ToString());
                    de = int.Parse(data.Substring(0, 9));

                    if (data[9] == '3') {
                          jobject.Add("pis", data.Substring(22, 12));
                        count++;
                    }

                    offs.Add(jobject);
                }

                // Status 3 ends reading after this record, with de still advanced by the loop
                // header; other settled statuses move on to the next NSR.
                if (status == 3) {
                    exit = true;
                }
                else {
                    continue;
                }
            }

            innerRep.FinalizaLeitura();
            return de;
        }

        override public void GetInfo(JObject info) {
			InnerRepSdk innerRep = this.open();
            int ret;

            ret = innerRep.SolicitaStatusPapel();
            if (ret != 0)
                return;

            // Printer 1 is checked first, so when both report 0 only its message is added; a
            // failed paper request leaves info untouched.
            if (innerRep.LeStatusImpressora1() == 0) {
                info.Add("status", "Impressora 1 sem papel");
			} else if (innerRep.LeStatusImpressora2() == 0) {
                info.Add("status", "Impressora 2 sem papel");
			} else {
                info.Add("status", "Impressora 1 e 2 Ok");
            }
        }

        override public DateTime GetTime() {
            InnerRepSdk innerRep = this.open();
            int ret = innerRep.SolicitaRelogio();

            if (ret != 0)
                return DateTime.MinValue;

            string dtme = innerRep.LeRelogio();

            // ParseExact throws FormatException unless the text is a two-digit day, month and year
            // plus 24-hour time; the pt-BR calendar decides the century of the year.
            DateTime dt = DateTime.ParseExact(dtme, "dd/MM/yy HH:mm:ss", new System.Globalization.CultureInfo("pt-BR"));

            return dt;
        }

        override public bool SetTime(int diff) { // Set Date & Time with offset
			InnerRepSdk innerRep = this.open();
            int ret = innerRep.EnviaRelogio();

            if (ret == 0)
                return true;

            return false;
        }

        /// <summary>
        /// pars must hold this adapter, the results array and an SDK object from open(), in that
        /// order, or the casts throw. Always returns 0; the outcome goes only to results and count.
        /// </summary>
        static public int sendUsersIter(JObject juser, object[] pars, ref int count) {
            TopdataOld sender = (TopdataOld)pars[0];
            JArray results = (JArray)pars[1];
			InnerRepSdk innerRep = (InnerRepSdk)pars[2];
            string nome, nomed, pis, cracha;
            string senha = "1234";
            bool verificar_biometria = false;

            // The first missing required key records result 130 and skips the device call.
            foreach (String key in new String[] { "nome", "pis", "cracha" }) {
                if (juser.ContainsKey(key))
                    continue;

                sender.AddResult(juser, results, 130);

                return 0;
            }

            // Only the exact text "1" turns biometric checking on.
            if (juser.ContainsKey("verificar_biometria") && juser.GetValue("verificar_biometria").ToString() == "1")
                verificar_biometria = true;

            if (juser.ContainsKey("senha"))
                senha =  juser.GetValue("senha").ToString();

            nome = juser.GetValue("nome").ToString();
            // Both the full name and a copy cut to 15 characters are sent; a 20-character name
            // yields a 15-character display name.
            if (nome.Length > 15)
                nomed = nome.Substring(0, 15);
            else
                nomed = nome;
            pis = juser.GetValue("pis").ToString();
            cracha = juser.GetValue("cracha").ToString();

            int ret = innerRep.IncluiEmpregadoLista(nome, pis, cracha, nomed, false, 
                     senha, verificar_biometria);
            
            if (ret == 0) {
                sender.AddResult(juser, results, 0);
                count = count + 1;
            } else {
                // Mapped with TopdataREP's table: 11 becomes 500, and unlisted codes become 600.
                int res = TopdataREP.GetResIncluirEmpregado( ret );
                sender.AddResult(juser, results, res);
            }
            return 0;
        }

        override public int SendUsers(JArray users, JArray results){
            object[] pars = new object[] { this, results, this.open() };
            int count = 0;

            foreach (JObject juser in users)
                sendUsersIter(juser, pars, ref count);

            return count;
        }

        override public JArray GetUsers() {
            return new JArray();
        }


        override public int SendBio(JArray users, JArray results) {
            return 1;
        }

        override public int GetBio(JArray users){
            return 0;
        }
    }
}
