using System;
using System.Text;

namespace PRIBEVIO.Security.Example
{
    // Two parties swap public keys, then one encrypts the command line's text for the other.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var alice = new EcDiffieHellman();
            var bob = new EcDiffieHellman();

            byte[] encrypted = alice.EncryptGCQ(bob.GetPublicKeyBytes(), string.Join(" ", args));
            byte[] decrypted = bob.DecrypttGCQ(alice.GetPublicKeyBytes(), encrypted);

            Console.WriteLine("Encrypted: " + Convert.ToHexString(encrypted));
            Console.WriteLine("Decrypted: " + Encoding.UTF8.GetString(decrypted));
        }
    }
}
