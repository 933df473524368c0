using System.IO;

namespace Resto.Front.Api.PaymentSystem.JalrerenAcquiring
{
    /// <summary>
    /// Keeps the last cheque number in a file beside the plugin's assembly, so that the number
    /// outlives the plugin.
    /// </summary>
    internal sealed class JalrerenStorge
    {
        private static readonly string FileName = Path.Combine(
            Path.GetDirectoryName(typeof(JalrerenStorge).Assembly.Location), "JalrerenStorge.txt");

        public int LastCheque { get; set; }

        public static JalrerenStorge Load()
        {
            return new JalrerenStorge { LastCheque = File.Exists(FileName) ? int.Parse(File.ReadAllText(FileName)) : 0 };
        }

        public void Save()
        {
            File.WriteAllText(FileName, LastCheque.ToString());
        }
    }
}
