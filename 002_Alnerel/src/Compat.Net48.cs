// net48 build only (Mono): what the app calls beyond .NET Framework 4.8 and Polyfill.
global using static Alnerel.MonoForms;
using System.Security.Cryptography;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Alnerel
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    // Members that Mono's Windows Forms lacks; the build compiles against Mono's System.Windows.Forms.
    internal static class MonoForms
    {
        // Control.DeviceDpi: the screen's DPI.
        public static int DeviceDpi
        {
            get { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)g.DpiX; }
        }

        // Windows shows the description as the dialog's title; Mono shows it above the tree.
        extension(FolderBrowserDialog d)
        {
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }
    }

    // FileStream for `await using`.
    internal sealed class FileStream : System.IO.FileStream, IAsyncDisposable
    {
        public FileStream(string path, FileMode mode, FileAccess access) : base(path, mode, access) { }
        public FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
            : base(path, mode, access, share, bufferSize, useAsync) { }
        public ValueTask DisposeAsync() { Dispose(); return default; }
    }

    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    // P-256 verification with BouncyCastle: Mono's ECDsa.Create() throws NotImplementedException.
    internal sealed class ECDsa
    {
        private AsymmetricKeyParameter? _key;

        public static ECDsa Create() => new();

        public void ImportFromPem(ReadOnlySpan<char> input) =>
            _key = (AsymmetricKeyParameter)new PemReader(new StringReader(input.ToString())).ReadObject();

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            var v = SignerUtilities.GetSigner(hashAlgorithm.Name +
                (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? "withPLAIN-ECDSA" : "withECDSA"));
            v.Init(false, _key);
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(signature);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // Target of the array range operator (array[..n]).
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var r = new T[length];
            Array.Copy(array, offset, r, 0, length);
            return r;
        }
    }
}
