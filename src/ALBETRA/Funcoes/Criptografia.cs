/*
 * Decodes a hex string into text, two hex digits per byte. The first pair only seeds a running
 * value; each later pair is XORed with the next character of a fixed key and then reduced by the
 * previous raw pair. A null input returns an empty string.
 */
using System;

namespace ALBETRA.Funcoes
{
    public class Criptografia
    {
        public static string Decripta(string str)
        {
            if (str == null)
            {
                return "";
            }

            else
            {
                string _strCaracteres;
                string _strNovaString = "";
                int j = 2;
                int Lk = 0;
                int _nIndex = -1;
                int tChv;

                _strCaracteres = "CHAVE_DE_DECRIPTACAO_AQUI";
                tChv = _strCaracteres.Length;
                int rLk = int.Parse(str.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);

                do
                {
                    int nLido = int.Parse(str.Substring(j, 2), System.Globalization.NumberStyles.HexNumber);

                    if ((_nIndex < tChv))
                        _nIndex = _nIndex + 1;
                    else
                        _nIndex = -1;

                    Lk = nLido ^ Convert.ToInt32(Convert.ToChar(_strCaracteres.Substring(_nIndex, 1)));

                    // Subtraction wraps through 255: an XOR result of 5 after a previous pair of
                    // 16 gives 255 + 5 - 16 = 244, while 20 after 16 gives 4.
                    if ((Lk <= rLk))
                        Lk = 255 + Lk - rLk;
                    else
                        Lk = Lk - rLk;

                    _strNovaString = _strNovaString + Convert.ToChar(Lk).ToString();

                    rLk = nLido;
                    j = j + 2;

                } while (j + 1 <= str.Length);

                return _strNovaString;
            }
        }
    }
}
