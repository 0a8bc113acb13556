/*
 * Plain data holder that pairs an integer card number with a timestamp and an image.
 */
using System.Drawing;
namespace BriteDex.Modelos
{
    public class Circulacao 
    {
        public int CardNo { get; set; }
        public System.DateTime DataHora { get; set; }
        public Image ImagemFoto { get; set; }
    }
}
