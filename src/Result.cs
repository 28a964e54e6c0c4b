/*
 * Maps the numeric result codes that the adapters record to the Portuguese texts used by
 * NativeDevice.AddResult and MakeResultMsg.
 */
namespace Watchdog {
    /// <summary>
    /// Texts of the result codes that the adapters record for each user.
    /// </summary>
    public static class Result {

        public static string GetMsg(int code) {
            switch (code) {
            case 0: return "Operação realizada com sucesso";
            case 101: return "Ocorreu um erro durante a comunicação com o cartão";
            case 121: return "IP do cartão diferente do equipamento";
            case 122: return "Erro do cartão não usado";
            case 130: return "Campo obrigatório ausente";
            case 201: return "Erro ao incluir cartão de proximidade";
            case 500: return "Parâmetros de cartão de proximidade inválidos";
            case 600: return "Erro desconhecido";
            case 601: return "Dados inválidos";
            case 602: return "Base de dados sem espaço";
            case 603: return "Falha ao gravar empregado";
            case 700: return "Falha ao excluir empregado";
            // A code not listed still gives a message, with the number kept, so 42 gives "Código
            // de resultado desconhecido: 42".
            default: return "Código de resultado desconhecido: " + code;
            }
        }
    }
}
