/*
 * Holds the service schedule (hour, minute, AM/PM flag, enabled flag) and sign-in credentials,
 * saved as crg.bin in the config folder. Write serializes the whole object through a
 * DES-encrypting stream. Read decrypts and deserializes a separate instance, then copies its
 * fields into this one, so the properties reflect the file only after Read. The user name and
 * password are kept only as Rijndael-encrypted bytes: the setters encrypt and the getters decrypt
 * on every access.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace CertifiedReportServiceSetup {
    [Serializable]
    class CertifiedReportsExpectationRecordsGenerationServiceSettings{
        /// <summary>
        /// Encrypted user name; null until it is set or read.
        /// </summary>
        private byte[] un = null;
        private string rg1 = "\u0002H\u000CÂËá‘\u0006‚\u000F\u0005   \u0010   \u0002L½\u000B\\ŽI\u0081\u0002H\u000CÂËá‘\u0006‚\u000F\u0007       \u0002;„ÚˆH\u0004Ö|œ\u0090\u0006\u000CÕ÷Ì´";
        private byte[] pw = null;
        private string rg2 = "";
        /// <summary>
        /// Backing fields for Hour, Minute, AmPm and Enabled, with no range checks here; the
        /// service reads Hour 12 as 0 and AmPm 1 as PM.
        /// </summary>
        private int h = 0;
        private int m = 0;
        private int ap = 0;
        private bool e = false;
        /// <summary>
        /// Static, so all instances share them and they are never written to the file; they are the
        /// 32-byte key and 16-byte IV for the credential fields.
        /// </summary>
        [NonSerialized]
        private static byte[] credentialKey = {
            0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 
            0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10, 
            0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 
            0x19, 0x1a, 0x1b, 0x1c, 0x1d, 0x1e, 0x1f, 0x20
                        };
        [NonSerialized]
        private static byte[] credentialIv ={0x01, 0x02, 0x03, 0x04,  
			                                       0x05, 0x06, 0x07, 0x08,   
			                                       0x09, 0x0a, 0x0b, 0x0c,   
			                                       0x0d, 0x0e, 0x0f, 0x10  };
        /// <summary>
        /// 8-byte DES key and IV for the whole file; NonSerialized keeps them out of the serialized
        /// data.
        /// </summary>
        [NonSerialized]
        private byte[] fileKey = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef };

        [NonSerialized]
        private byte[] fileIv = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };

        public int Hour {
            get {
                return h;
            }
            set {
                h = value;
            }
        }
        public int Minute {
            get {
                return m;
            }
            set {
                m = value;
            }
        }
        public bool Enabled {
            get {
                return e;
            }
            set {
                e = value;
            }
        }
        public int AmPm {
            get {
                return ap;
            }
            set {
                ap = value;
            }
        }
        /// <summary>
        /// A null or empty stored value returns "" without decrypting. The setter turns null into
        /// "", and encrypting "" still yields one 16-byte padded block, which decrypts back to "".
        /// </summary>
        public string UserName {
            get {
                if (un == null || un.Length <= 0) {
                    return "";
                }
                return Decrypt(un);
            }
            set {
                if (value == null || value.Length <= 0)
                    value = "";
                un = Encrypt(value);
            }
        }
        public string Password {
            get {
                if (pw == null || pw.Length <= 0) {
                    return "";
                }
                return Decrypt(pw);
            }
            set {
                if (value == null || value.Length <= 0)
                    value = "";
                pw = Encrypt(value);
            }
        }
        /// <summary>
        /// The string goes through a UTF-8 StreamWriter into the CryptoStream. ToArray comes after
        /// the writer is disposed because disposal flushes the final padded block.
        /// </summary>
        private byte[] Encrypt(string encryptThis) {
            using (RijndaelManaged myRijndael = new RijndaelManaged()) {
                myRijndael.Key = credentialKey;
                myRijndael.IV = credentialIv;
                ICryptoTransform encryptor = myRijndael.CreateEncryptor(myRijndael.Key, myRijndael.IV);
                using (MemoryStream memStreamEncryptor = new MemoryStream()) {
                    using (CryptoStream csEncryptStream = new CryptoStream(memStreamEncryptor, encryptor, CryptoStreamMode.Write)) {
                        using (StreamWriter swEncryptStream = new StreamWriter(csEncryptStream)) {
                            swEncryptStream.Write(encryptThis);
                        }
                        return memStreamEncryptor.ToArray();
                    }
                }
            }
        }
        /// <summary>
        /// Reverses Encrypt with the same key and IV; corrupt input throws out of the property
        /// getter.
        /// </summary>
        private string Decrypt(byte[] decryptThis) {
            string sResult = string.Empty;
            using (RijndaelManaged myRijndael = new RijndaelManaged()) {
                myRijndael.Key = credentialKey;
                myRijndael.IV = credentialIv;
                ICryptoTransform decryptor = myRijndael.CreateDecryptor(myRijndael.Key, myRijndael.IV);
                using (MemoryStream memStreamDecryptor = new MemoryStream(decryptThis)) {
                    using (CryptoStream csDecrypt = new CryptoStream(memStreamDecryptor, decryptor, CryptoStreamMode.Read)) {
                        using (StreamReader srDecryptStream = new StreamReader(csDecrypt)) {
                            sResult = srDecryptStream.ReadToEnd();
                        }
                    }
                }
            }
            return sResult;
        }
        string ConfigFilePath {
            get {
                return Path.Combine(Sage.Configuration.Paths.ConfigFolder, "crg.bin");
            }
        }
        /// <summary>
        /// Creates or overwrites crg.bin. Disposing the CryptoStream before the file stream flushes
        /// the last DES block.
        /// </summary>
        public void Write() {
            DESCryptoServiceProvider cryptoService = new DESCryptoServiceProvider();
            using (Stream s = File.Create(ConfigFilePath)) {
                using (CryptoStream cs = new CryptoStream(s, cryptoService.CreateEncryptor(fileKey, fileIv), CryptoStreamMode.Write)) {

                    DataContractSerializer dcs = new DataContractSerializer(typeof(CertifiedReportsExpectationRecordsGenerationServiceSettings));
                    dcs.WriteObject(cs, this);
                }
            }
        }
        /// <summary>
        /// Any failure, such as a missing file, a wrong key or bad data, throws to the caller,
        /// which logs it and skips scheduling. Only the serialized fields are copied, so this
        /// instance's DES key and IV stay in place.
        /// </summary>
        public void Read() {
            DESCryptoServiceProvider cryptoService = new DESCryptoServiceProvider();
            CertifiedReportsExpectationRecordsGenerationServiceSettings cer;
            using (Stream s = File.OpenRead(ConfigFilePath)) {
                using (CryptoStream cs = new CryptoStream(s, cryptoService.CreateDecryptor(fileKey, fileIv), CryptoStreamMode.Read)) {
                    DataContractSerializer dcs = new DataContractSerializer(typeof(CertifiedReportsExpectationRecordsGenerationServiceSettings));
                    cer = (CertifiedReportsExpectationRecordsGenerationServiceSettings)dcs.ReadObject(cs);
                }
            }
            un = cer.un;
            rg1 = cer.rg1;
            pw = cer.pw;
            rg2 = cer.rg2;
            h = cer.h;
            m = cer.m;
            ap = cer.ap;
            e = cer.e; 
        }
    }
}
