/*
 * Defines the JSON message shapes exchanged with agents, read and written with Newtonsoft.Json.
 * Header carries the command code and untyped content; DeviceInfo narrows content to the
 * registration fields. SecureHeader adds a send timestamp, an expiry and a token, all computed
 * when it is constructed.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;

namespace ServerSample.DeviceOn
{
    public class Header
    {
        public object content { get; set; }
        public int commCmd { get; set; }
        public string agentID { get; set; }
        public string handlerName { get; set; }
        public SendTS sendTS { get; set; }
    }
    public class DeviceInfo : Header
    {
        /// <summary>
        /// Hides the base content with a typed one, so registration messages deserialize their
        /// content into DeviceContent; DeviceOnServer checks its Status for 1.
        /// </summary>
        public DeviceContent content { get; set; }
    }
    public class DeviceContent
    {
        public string ParentID { get; set; }
        public string Hostname { get; set; }
        public string SN { get; set; }
        public string Mac { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string Product { get; set; }
        public string Manufacture { get; set; }
        public string Account { get; set; }
        public string Passwd { get; set; }
        public int Status { get; set; }
        public string Tag { get; set; }
    }

    public class OSContent
    {
    }

    public class SendTS
    {
        /// <summary>
        /// Milliseconds since the Unix epoch, built from whole seconds, so the last three digits
        /// are always zero.
        /// </summary>
        public long Date { get; set; }
    }

    public class SecureHeader : Header
    {
        public string token { get; set; }
        public long expire { get; set; }

        /// <summary>
        /// The expiry is five minutes ahead in Unix seconds. Its decimal text is hashed with MD5 to
        /// 32 hex characters; the first 8 become the DES key and the last 8 the IV, and the token
        /// is the Base64 of that text encrypted with them. Each new object therefore carries its
        /// own timestamp, expiry and token.
        /// </summary>
        public SecureHeader()
        {
            SendTS temp = new SendTS();
            temp.Date = DateTimeOffset.Now.ToUnixTimeSeconds() * 1000; // 轉換為毫秒
            expire = DateTimeOffset.Now.AddMinutes(5).ToUnixTimeSeconds();

            string s_expire = expire.ToString();
            string key = GenerateMD5(s_expire);
            token = DESEncrypt(s_expire, key.Substring(0, 8), key.Substring(key.Length - 8));
            sendTS = temp;
        }

        public string GenerateMD5(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Key and IV must each encode to exactly 8 bytes, as DES requires; 8 hex characters from
        /// GenerateMD5 do. The algorithm's default CBC mode and PKCS7 padding apply.
        /// </summary>
        public string DESEncrypt(string text, string key, string iv)
        {
            using (DES des = DES.Create())
            {
                des.Key = Encoding.UTF8.GetBytes(key);
                des.IV = Encoding.UTF8.GetBytes(iv);

                byte[] inputBytes = Encoding.UTF8.GetBytes(text);

                using (MemoryStream ms = new MemoryStream())
                using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(inputBytes, 0, inputBytes.Length);
                    cs.FlushFinalBlock();

                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }
    }

}
