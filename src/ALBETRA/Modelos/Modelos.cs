/*
 * Plain data carriers passed between the static Firebird queries and their callers. ComandoJson is
 * the shape UpdateComandoComponente serializes into a command row's COMANDO text.
 */
namespace ALBETRA.Modelos
{
    public class Foto
    {
        public int Sequencia { get; set; }
        public byte[] FacePhotoBlob { get; set; }

    }

    public class Pessoa
    {
        public string Nome { get; set; }
    }

    public class Componente
    {
        public int SeqComponente { get; set; }
        public int TerminalID { get; set; }
        public string Dispositivo { get; set; }
        public string IP { get; set; }
        public int Porta { get; set; }
        public int Tipo { get; set; }
        /// <summary>
        /// Stays 0 unless the PortaDS registry value read during the query is non-blank.
        /// </summary>
        public int PortaDS { get; set; }
        public string ComponenteLuxand { get; set; }
    }

    public class ComandoComponente
    {
        public int Sequencia { get; set; }
        public string Comando { get; set; }
        /// <summary>
        /// Set to false by ObterComandoComponente. ComandosProcessados reads it, together with
        /// Trys, to choose which sequences to mark done.
        /// </summary>
        public bool Executado { get; set; }
        public int Trys { get; set; }
    }

    public class ComandoJson
    {
        public string Comando { get; set; }
        public string EnrollNumber { get; set; }
        public int? LastEnrollDel { get; set; }
    }


}
