/*
 * Holds the RSA public key that checks the signatures on license codes and reset codes.
 */
using System;
using System.Security.Cryptography;

namespace Lornetia.Licensing
{
    public static class PublicKeyStore
    {
        public static readonly byte[] Modulus = Convert.FromBase64String(
            "l34NNtD5X4llGmi7ijH650aMc9FPjmnFeJ2OvViNfMC1BenmrovL8JPj4L4vmQdg1rlEBzbZPbcp7DaU2KzgwJWr80nwossUHos9vNeHW0jpESsw73BLMyRQjz6VhLEBv4AVqEKonO+tseLf+EUn1LoEvrl0ygxvYA4Mil8a2Ee19rssH5gTHbyAQqdC5IgiPuwlc3J2SSkDa6GWUitf8878x9FjhDnxRnwUT3p1t1F+BPrBHLtiYZ/KoWfBxmVq/wmBZPJl3yFi0ix6LavC2GrBjPpf40d0kZk3Suf9xu3SnczHnZ2LFb8vw/ozUiUnYBhz12Nu2RllQllVAZSH0w=="
        );

        public static readonly byte[] Exponent = Convert.FromBase64String("AQAB");

        /// <summary>
        /// Imports only the modulus and exponent, so the provider can verify but not sign. Callers
        /// must dispose the returned instance.
        /// </summary>
        public static RSACryptoServiceProvider CreateRsa()
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Modulus,
                Exponent = Exponent
            });
            return rsa;
        }
    }
}
