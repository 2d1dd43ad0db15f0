/*
 * One decryption report row: output file name and outcome text.
 */
namespace MischaDecrypter
{
    public class ResultItem
    {
        public string Filename { get; set;  }
        public string Result { get; set;  }
    }
}
