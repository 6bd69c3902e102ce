/*
 * Guards entry to the program with a code. A salted SHA-256 hash of the code is kept in settings,
 * along with a copy encrypted by DPAPI at machine scope so it can be sent to support. Check
 * accepts either the master code, tested against a fixed hash, or the stored code. Set enables,
 * replaces or clears the lock, and SendToSupport messages the current code or creates and installs
 * a new six-digit one.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BrineLix.Data;
using BrineLix.Messaging;

namespace BrineLix.Licensing
{
    // قفل الدخول: منع الدخول بدون كلمة سر أو رمز تفعيل
    public static class Lock
    {
        /// <summary>
        /// IsMaster compares against this the hash of the prefixed, trimmed code.
        /// </summary>
        const string MasterHash = "5bf7ff375ccdcaac16331ee9cd1188c696b31211bfd6af61f5bd4c09243d5748";

        /// <summary>
        /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
        /// </summary>
        static string Sha(string s)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Passed to both Protect and Unprotect; decryption fails unless the same bytes are given.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrineLix.Lock");

        /// <summary>
        /// The lock counts as on when LockHash is non-empty; a settings error counts as off.
        /// </summary>
        public static bool Enabled { get { try { return Db.Setting("LockHash", "") != ""; } catch { return false; } } }

        public static bool IsMaster(string code)
        {
            return Sha("BrineLix|master|" + (code ?? "").Trim()) == MasterHash;
        }

        // هل يُسمح بفتح إعدادات القفل (تعطيل/تغيير)
        public static bool Check(string code)
        {
            code = (code ?? "").Trim();
            if (code == "") return false;
            if (IsMaster(code)) return true;
            // Reloads first so a code changed elsewhere is compared against current values.
            Db.ReloadSettings();
            // Uses the same salt|code form that Set hashes.
            return Sha(Db.Setting("LockSalt", "") + "|" + code) == Db.Setting("LockHash", "");
        }

        // تفعيل بكلمة جديدة أو تعطيل بكلمة فارغة
        public static void Set(string code)
        {
            // An empty code clears the hash, salt and encrypted copy together.
            code = (code ?? "").Trim();
            if (code == "")
            {
                Db.SaveSetting("LockHash", "");
                Db.SaveSetting("LockSalt", "");
                Db.SaveSetting("LockEnc", "");
                Db.ReloadSettings();
                return;
            }
            // A fresh salt on every Set means the same code produces a different stored hash each
            // time.
            string salt = Guid.NewGuid().ToString("N");
            Db.SaveSetting("LockSalt", salt);
            Db.SaveSetting("LockHash", Sha(salt + "|" + code));
            // تخزين مشفّر بمفتاح الجهاز لإرساله ضمن رسالة نسيان الرمز
            Db.SaveSetting("LockEnc", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(code), Entropy, DataProtectionScope.LocalMachine)));
            Db.ReloadSettings();
        }

        static string Current()
        {
            // Returns null when Base64 decoding or machine-scope decryption throws.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Db.Setting("LockEnc", "")), Entropy, DataProtectionScope.LocalMachine)); }
            catch { return null; }
        }

        // إرسال الكلمة الحالية — أو كلمة جديدة مؤقتة إن لم توجد — إلى رقم الدعم
        public static bool SendToSupport(out string error)
        {
            Db.ReloadSettings();
            string code = Current();
            bool isNew = false;
            if (string.IsNullOrEmpty(code))
            {
                byte[] rnd = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                // 100000 plus the value modulo 899999 falls in 100000 to 999998, so the code
                // always has six digits.
                code = (100000 + (int)(BitConverter.ToUInt32(rnd, 0) % 899999u)).ToString();
                isNew = true;
            }
            string shop = Db.Setting("ShopName", "");
            string msg = "🔐 رمز برنامج رسائل الواتساب"
                + (shop != "" ? "\nالمحل: " + shop : "")
                + "\nالجهاز: " + Environment.MachineName
                + "\n" + (isNew ? "الرمز الجديد: " : "الرمز الحالي: ") + code
                + "\n" + DateTime.Now.ToString("yyyy/MM/dd hh:mm tt");
            // On a failed send this returns false with the sender's error, and no new code is
            // installed, so the lock stays as it was.
            if (!Sender.Send(Phone.Normalize("07700000000"), "text", msg, null, out error)) return false;
            // The new code is installed only after a successful send, so the code in the message
            // matches the stored hash.
            if (isNew) Set(code); // يصبح الرمز المؤقت هو الرمز الجديد عند الجميع
            return true;
        }
    }
}
