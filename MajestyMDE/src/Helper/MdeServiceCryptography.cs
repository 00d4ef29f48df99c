using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace MajestyMDE.Helper
{
    /// <summary>
    ///     Verschlüsselungs mechanismen die im MDE und im Service verwendet werden.
    /// </summary>
    public static class MdeServiceCryptography
    {
        #region Fields (1) 

        public static readonly string DsaPublicKey =
            @"<DSAKeyValue>
                <P>2ALGaAMQg1Sc6Ok1g62FbvC8IYpB/9ACxlWnX+BL3xIYYfUT5PIXHg3/ELvmiXlCeJnF6Gd03TQU7iS8ygyEpdxR4MpHaFEebcSSq7Bjj2fD+7M9MoJdXhibaBI44OMOpLlgeRMH2ibNWMcczcdMwrBpCz4kTzO39IvQTFIFnBc=</P>
                <Q>rRTCzyUTfZ9/h6KxxvMfh4+IT4E=</Q><G>gbJ4NtHJLy88IP9lboqWgUS5cVVUCAlNrKvYlb6/dV5e5Ky9xSK8YVRx+UHdqQhgRYfArIl8AVDtKkXqlGZmYSbySqzfXNWED6hG5fv9FKNnv8mWNPn1slBV1RBvrnjVR4lPaaOslHWPn+2v3lRGm7rVI2hngngiMIuPLy1b5Do=</G>
                <Y>UHhTJMwBydPiPrz4QVQQ91fIU6MGb/mwVIJJrM9lWnPgocR9FyLszS4dwbQmnfd/AoSy8XuJBit1pb8i/aICBdzDYEd+4zrDKeIZlkXStbG2hIKVIGGUpr2oNgbTZ7u7PtzQUrXC3cCCxWXfRbI0evOOMTRMrNm4RGklRKNE/uo=</Y>
                <J>AAAAAT9/D1FkwDNiX8KZmoXruY+ZWrC4uD+eHhEwmDaBkE2T1HwTPLCdywjwv1/YVIlx1ZzYdS7agZ1dFEiP3GblF+EpvUk8D1PgwB/eA408PcSycVNhV7Oopz6ms1/FTO87X/nEuj15BucaL0JHFg==</J>
                <Seed>Gz8XXHCZlDeAQnmOUVNb58yfBCg=</Seed>
                <PgenCounter>Ab8=</PgenCounter>
            </DSAKeyValue>";

        #endregion Fields 

        #region Methods (5) 

        // Public Methods (4) 

        /// <summary>
        ///     Signiert einen String mit dem PrivateKey
        /// </summary>
        /// <param name="xStringToSign">Der zu signierende String</param>
        /// <param name="xPrivateKeyForSign">der privatekey als string serialisiert (DSACryptoServiceProvider)</param>
        /// <returns>Den base64 codierten Signaturstring</returns>
        public static string DsaSign(string xStringToSign, string xPrivateKeyForSign)
        {
            string _result = string.Empty;
            using (DSACryptoServiceProvider _cryptor = new DSACryptoServiceProvider())
            {
                byte[] vBytes = Encoding.UTF8.GetBytes(xStringToSign);
                _cryptor.FromXmlString(xPrivateKeyForSign);
                _result = Convert.ToBase64String(_cryptor.SignData(vBytes));
            }
            return _result;
        }

        /// <summary>
        ///     prüft mit dem gegebenen publickey und dem string ob die signatur dazu zutrifft!
        /// </summary>
        /// <param name="xStringToSign">der string der signiert wurde</param>
        /// <param name="xPublicKey">A valid public key </param>
        /// <param name="xSignaturToCompareTo">The Signature of the String that should be compared to</param>
        /// <returns>true wenn stimmt false bei fehler und exception bei anderen fehlern</returns>
        public static bool DsaVerify(string xStringToSign, string xPublicKey, string xSignaturToCompareTo)
        {
            bool _result = false;
            if (string.IsNullOrEmpty(xStringToSign))
            {
                _result = false;
            }
            else
            {
                using (DSACryptoServiceProvider _cryptor = new DSACryptoServiceProvider())
                {
                    byte[] vBytesToVerify = Encoding.UTF8.GetBytes(xStringToSign);
                    _cryptor.FromXmlString(xPublicKey);
                    byte[] vSignature = Convert.FromBase64String(xSignaturToCompareTo);
                    _result = _cryptor.VerifyData(vBytesToVerify, vSignature);
                }
            }
            return _result;
        }

        /// <summary>
        ///     Entcrypted einen String mit dem Rijndael verfahren
        /// </summary>
        /// <param name="xEncryptedText">text in base64 codierter form</param>
        /// <param name="xFirstKey">key (byte[] -> wird mit rijndael.Keys zurückgegeben)</param>
        /// <param name="xSecondKey">iv (byte[] -> wird mit rijndael.IV zurückgegeben)</param>
        /// <returns>entschlüsselte string</returns>
        public static string RijndaelDecrypt(string xEncryptedText, byte[] xFirstKey, byte[] xSecondKey)
        {
            string _plainText = "";
            if (!string.IsNullOrEmpty(xEncryptedText))
            {
                byte[] vCipherByte = Convert.FromBase64String(xEncryptedText);
                Rijndael rijndael = Rijndael.Create();
                rijndael.IV = xSecondKey;
                rijndael.Key = xFirstKey;
                MemoryStream vMemStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(vMemStream,
                    rijndael.CreateDecryptor(), CryptoStreamMode.Write);
                cStream.Write(vCipherByte, 0, vCipherByte.Length);
                cStream.Flush();
                cStream.Close();

                _plainText = Encoding.UTF8.GetString(vMemStream.ToArray());
            }
            else
            {
                _plainText = "";
            }
            return _plainText;
        }

        /// <summary>
        ///     Encrypted einen String mit dem Rijndael verfahren
        /// </summary>
        /// <param name="xPlainText">zu verschlüsselter text (=> in der App verwenden) </param>
        /// <param name="xFirstKey">erzeugter key >= (byte[])</param>
        /// <param name="xSecondKey">erzeugter iv >= (byte[])</param>
        /// <returns>Rijndael verschüsselter ausgangstext</returns>
        public static string RijndaelEncrypt(string xPlainText, out byte[] xFirstKey, out byte[] xSecondKey)
        {
            string _cipherText = "";
            Rijndael _rijndael = Rijndael.Create();
            _rijndael.GenerateIV();
            _rijndael.GenerateKey();
            xSecondKey = _rijndael.IV;
            xFirstKey = _rijndael.Key;
            if (!string.IsNullOrEmpty(xPlainText))
            {

                byte[] vPlainByte = Encoding.UTF8.GetBytes(xPlainText);
                MemoryStream vMemStream = new MemoryStream();
                CryptoStream cStram = new CryptoStream(vMemStream, _rijndael.CreateEncryptor(), CryptoStreamMode.Write);
                cStram.Write(vPlainByte, 0, vPlainByte.Length);
                cStram.FlushFinalBlock();
                vMemStream.Flush();
                _cipherText = Convert.ToBase64String(vMemStream.ToArray());
                cStram.Close();
            }
            else
            {
                _cipherText = "";
            }
            return _cipherText;
        }

        // Private Methods (1) 

        /// <summary>
        ///     Erzeugt einen unqiuen 8 Byte Schlüssel
        /// </summary>
        /// <returns></returns>
        private static byte[] GenerateDesKey()
        {
            byte[] vKey = new byte[8];
            Guid vGuid = Guid.NewGuid();

            byte[] vGuidByte = vGuid.ToByteArray();
            for (int vCounter = 0; vCounter < 8; vCounter++)
            {
                vKey[vCounter] = vGuidByte[vCounter * 2];
            }
            return vKey;
        }

        #endregion Methods 
    }
}
