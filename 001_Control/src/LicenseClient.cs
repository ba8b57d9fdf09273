/*
 * Keeps the signed-in account and a server-signed lease for this installation, saves them per
 * Windows user, and answers which themes and paid features are unlocked. Requests go as JSON POSTs
 * to the licensing service, HTTP errors become user-facing messages, and each session reply passes
 * through AcceptAccount, which checks the lease before storing it under the gate lock and saving.
 * Entitlement checks make no network calls: CurrentLease re-verifies the stored token with
 * LicenseLease.Verify on every call, so an expired or foreign lease counts as none.
 * LicenseRejectedException marks a session the service no longer accepts, and Refresh and
 * Heartbeat clear local state when they see it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ShallowSeaControl
{
    /// <summary>
    /// Shared account fields are read and written under gate; network methods copy what they need
    /// under the lock and post outside it, so a slow request never blocks the property getters.
    /// </summary>
    internal sealed class LicenseClient
    {
        /// <summary>
        /// Limits response bodies read by ReadJson and, in the constructor, the character length of
        /// the saved file; 16 * 1024 = 16384.
        /// </summary>
        private const int MaxResponseBytes = 16 * 1024;
        private readonly object gate = new object();
        /// <summary>
        /// Random GUID made on first run and kept in the saved file; every request sends it and
        /// every lease must name it exactly.
        /// </summary>
        private readonly string installationId;

        /// <summary>
        /// Lowercase only: a letter or digit, then 2 to 31 more letters, digits, underscores or
        /// hyphens, so 3 to 32 characters in total.
        /// </summary>
        private static readonly Regex UsernamePattern =
            new Regex("^[a-z0-9][a-z0-9_-]{2,31}$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// The prefix plus exactly 43 URL-safe base64 characters, 47 characters in all; both saved
        /// and server-returned credentials must match it.
        /// </summary>
        private static readonly Regex CredentialPattern =
            new Regex("^ssc_[A-Za-z0-9_-]{43}$",
                RegexOptions.CultureInvariant);

        private string username;
        private int accountId;
        private string accountCredential;
        /// <summary>
        /// Raw signed token, kept so it can be saved and re-verified; it counts only after
        /// LicenseLease.Verify accepts it.
        /// </summary>
        private string leaseToken;

        /// <summary>
        /// Shape of the JSON file on disk; the credential is stored DPAPI-protected and
        /// base64-encoded, the lease token as received.
        /// </summary>
        private sealed class SavedLicense
        {
            public string InstallationId { get; set; }
            public string Username { get; set; }
            public int AccountId { get; set; }
            public string ProtectedAccountCredential { get; set; }
            public string Lease { get; set; }
        }

        internal string InstallationId
        {
            get { return installationId; }
        }

        internal string Username
        {
            // Empty string rather than null when logged out.
            get { lock (gate) return username ?? ""; }
        }

        internal int AccountId
        {
            get { lock (gate) return accountId; }
        }

        internal bool IsLoggedIn
        {
            get { lock (gate) return !string.IsNullOrEmpty(accountCredential); }
        }

        internal bool CanRefresh
        {
            get { return IsLoggedIn; }
        }

        /// <summary>
        /// Every read or decode failure is swallowed, so a missing or damaged file yields a
        /// logged-out client with a usable installation id.
        /// </summary>
        internal LicenseClient()
        {
            SavedLicense saved = null;
            try
            {
                if (File.Exists(StoragePath))
                {
                    string text = File.ReadAllText(StoragePath, Encoding.UTF8);
                    // Length is counted in characters, not bytes; an oversized file is ignored
                    // like a missing one.
                    if (text.Length <= MaxResponseBytes)
                    {
                        saved = new JavaScriptSerializer()
                            .Deserialize<SavedLicense>(text);
                    }
                }
            }
            catch { }

            // A parseable saved id is kept, otherwise a new one is made; "D" gives the hyphenated
            // 36-character form.
            Guid savedInstallationId;
            installationId = saved != null &&
                Guid.TryParse(
                    saved.InstallationId,
                    out savedInstallationId)
                ? savedInstallationId.ToString("D")
                : Guid.NewGuid().ToString("D");
            // The account is restored only if the saved id, username and protected credential all
            // pass their checks; otherwise the client starts logged out.
            if (saved != null && saved.AccountId > 0 &&
                ValidUsername(saved.Username) &&
                !string.IsNullOrEmpty(
                    saved.ProtectedAccountCredential))
            {
                try
                {
                    byte[] protectedBytes = Convert.FromBase64String(
                        saved.ProtectedAccountCredential);
                    // CurrentUser scope means only the same Windows user can decrypt; for another
                    // user Unprotect throws and the catch leaves the client logged out.
                    byte[] credential = ProtectedData.Unprotect(
                        protectedBytes,
                        null,
                        DataProtectionScope.CurrentUser);
                    string credentialText = Encoding.UTF8.GetString(credential);
                    if (ValidAccountCredential(credentialText))
                    {
                        username = saved.Username;
                        accountId = saved.AccountId;
                        accountCredential = credentialText;
                        // A stale, expired or mismatched lease is dropped but the login is kept,
                        // so a later Refresh can fetch a new one.
                        LicenseLease savedLease = LicenseLease.Verify(
                            saved.Lease,
                            installationId,
                            DateTimeOffset.UtcNow);
                        if (savedLease != null &&
                            savedLease.AccountId == accountId)
                            leaseToken = saved.Lease;
                    }
                }
                catch { }
            }
            // A file is written only when nothing was loaded, so a new installation id survives
            // restarts; a file that was read is left as it is here.
            if (saved == null)
            {
                try { Save(); } catch { }
            }
        }

        /// <summary>
        /// Snapshots token and account under the lock, then verifies outside it; because
        /// verification runs on every call, a lease past its expiry stops counting without any
        /// network traffic.
        /// </summary>
        internal LicenseLease CurrentLease()
        {
            string token;
            int savedAccountId;
            lock (gate)
            {
                // A lingering token is ignored whenever no credential is held.
                token = accountCredential == null ? null : leaseToken;
                savedAccountId = accountId;
            }
            LicenseLease lease = LicenseLease.Verify(
                token,
                installationId,
                DateTimeOffset.UtcNow);
            // A lease with no accountId (0) or for another account is refused even when correctly
            // signed.
            return lease == null || savedAccountId <= 0 ||
                lease.AccountId != savedAccountId ? null : lease;
        }

        /// <summary>
        /// Theme ids 0 to 2 are free with no lease at all; other ids defer to the lease, for
        /// example theme 3 needs any current lease with a positive account id.
        /// </summary>
        internal bool Allows(int themeId)
        {
            if (themeId >= 0 && themeId <= 2) return true;
            LicenseLease lease = CurrentLease();
            return lease != null && lease.Allows(themeId);
        }

        internal bool AllowsPaidFeatures()
        {
            LicenseLease lease = CurrentLease();
            return lease != null && lease.AllowsPaidFeatures();
        }

        internal bool AllowsClownfish()
        {
            LicenseLease lease = CurrentLease();
            return lease != null && lease.AllowsClownfish();
        }

        internal string ActiveToken()
        {
            LicenseLease lease = CurrentLease();
            // Empty string, not null, when there is no valid lease.
            return lease == null ? "" : lease.Token;
        }

        internal void Redeem(string code)
        {
            // Length is checked before trimming; the pattern is SSW- then six groups of 8 hex
            // digits joined by hyphens (57 characters), case-insensitive, so a lowercase code
            // passes and is sent as typed apart from trimming.
            if (string.IsNullOrWhiteSpace(code) ||
                code.Length > 100 ||
                !Regex.IsMatch(
                    code.Trim(),
                    "^SSW-(?:[A-F0-9]{8}-){5}[A-F0-9]{8}$",
                    RegexOptions.IgnoreCase))
                throw new InvalidOperationException("请输入有效的体验码。");
            string credential;
            int savedAccountId;
            lock (gate)
            {
                credential = accountCredential;
                savedAccountId = accountId;
            }
            if (string.IsNullOrEmpty(credential))
                throw new InvalidOperationException(
                    "请先登录账号，再兑换体验码。");
            // An invalid_license reply becomes a LicenseRejectedException that reaches the caller;
            // unlike Refresh, this method does not clear the local account.
            Dictionary<string, object> result = Post(
                "account/redeem",
                new Dictionary<string, object> {
                    { "code", code.Trim() },
                    { "installationId", installationId },
                    { "credential", credential }
                });
            // Passing the account id seen before the request lets AcceptAccount discard the reply
            // if the user logged out or switched accounts meanwhile.
            AcceptAccount(result, savedAccountId);
        }

        internal void Refresh()
        {
            string credential;
            int savedAccountId;
            lock (gate)
            {
                credential = accountCredential;
                savedAccountId = accountId;
            }
            // Logged out means nothing to refresh, so it returns silently.
            if (string.IsNullOrEmpty(credential)) return;
            try
            {
                Dictionary<string, object> result = Post("refresh",
                    new Dictionary<string, object> {
                        { "credential", credential },
                        { "installationId", installationId }
                    });
                AcceptAccount(result, savedAccountId);
            }
            catch (LicenseRejectedException)
            {
                // Clears only if the credential is still the rejected one, so a login that
                // completed during the request is not wiped.
                lock (gate)
                {
                    if (accountCredential == credential) ClearAccount();
                }
                throw;
            }
        }

        /// <summary>
        /// Sends one JSON POST and returns the parsed reply, or throws InvalidOperationException or
        /// LicenseRejectedException carrying a user-facing message.
        /// </summary>
        private static Dictionary<string, object> Post(
            string operation, Dictionary<string, object> body)
        {
            Uri endpoint = new Uri(
                new Uri("https://license.example/api/license/v1/"),
                operation);
            // Refuses any resolved endpoint whose scheme is not HTTPS before anything is sent.
            if (endpoint.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException(
                    "授权服务地址必须使用 HTTPS。");
            // ServicePointManager settings are process-wide, so this affects later requests made
            // through it elsewhere in the process too.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string json = new JavaScriptSerializer().Serialize(body);
            byte[] content = Encoding.UTF8.GetBytes(json);
            HttpWebRequest request =
                (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // Both timeouts are 10 seconds; a timeout surfaces as a WebException without a
            // response and ends in the generic connection message.
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            request.ContentLength = content.Length;
            try
            {
                using (Stream input = request.GetRequestStream())
                    input.Write(content, 0, content.Length);
                // GetResponse throws WebException for error status codes, which is why the handler
                // below reads ex.Response.
                using (HttpWebResponse response =
                    (HttpWebResponse)request.GetResponse())
                    return ReadJson(response.GetResponseStream());
            }
            catch (WebException ex)
            {
                HttpWebResponse response =
                    ex.Response as HttpWebResponse;
                try
                {
                    if (response != null)
                    {
                        // The body is read first; an unreadable body gives null, so only the rules
                        // that test status alone can still match.
                        string code = ReadErrorCode(response);
                        if (response.StatusCode ==
                                HttpStatusCode.Conflict &&
                            code == "username_taken")
                            throw new InvalidOperationException(
                                "这个账号名已被使用，请换一个。", ex);
                        if (response.StatusCode ==
                                HttpStatusCode.Forbidden &&
                            code == "invalid_credentials")
                        {
                            // A wrong password on login or password change is a user error and
                            // must not look like a revoked session; any other operation gets
                            // LicenseRejectedException, which makes Refresh and Heartbeat clear
                            // the account.
                            if (operation == "account/login" ||
                                operation == "account/change-password")
                                throw new InvalidOperationException(
                                    operation == "account/login"
                                        ? "账号或密码不正确。"
                                        : "当前密码不正确，请重试。",
                                    ex);
                            throw new LicenseRejectedException(
                                "登录已失效，请重新登录。", ex);
                        }
                        if (response.StatusCode ==
                                HttpStatusCode.Forbidden &&
                            code == "invalid_license")
                            throw new LicenseRejectedException(
                                operation == "account/redeem"
                                    ? "体验码无效、已使用或已过期。"
                                    : "登录已失效，请重新登录。", ex);
                        // 429, 404 and 5xx are matched on status alone, whatever error code the
                        // body holds.
                        if ((int)response.StatusCode == 429)
                            throw new InvalidOperationException(
                                "请求过于频繁，请稍后再试。", ex);
                        if (response.StatusCode ==
                                HttpStatusCode.BadRequest &&
                            code == "invalid_request")
                            throw new InvalidOperationException(
                                "账号信息或请求格式不符合要求。", ex);
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            throw new InvalidOperationException(
                                "线上授权服务尚未支持当前版本，请稍后重试。",
                                ex);
                        if ((int)response.StatusCode >= 500)
                            throw new InvalidOperationException(
                                "授权服务暂时不可用，请稍后重试。", ex);
                    }
                }
                finally
                {
                    // Runs on every way out of the try, including the throws above, so the error
                    // response is disposed before the mapped or generic exception leaves.
                    if (response != null) response.Dispose();
                }
                // Reached with no response at all, such as a timeout, or with a status and code
                // pair not mapped above, for example 403 with an unknown code.
                throw new InvalidOperationException(
                    "连接授权服务失败，请稍后重试。", ex);
            }
        }

        /// <summary>
        /// Returns the error field of an error body when it is a string; any read or parse failure
        /// gives null instead of hiding the original WebException.
        /// </summary>
        private static string ReadErrorCode(HttpWebResponse response)
        {
            try
            {
                Dictionary<string, object> data =
                    ReadJson(response.GetResponseStream());
                object value;
                return data != null &&
                    data.TryGetValue("error", out value)
                    ? value as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the stream in 2048-byte chunks, refusing to pass 16384 bytes, then parses UTF-8
        /// JSON. Trace: seven full chunks reach 14336, an eighth reaches exactly 16384 and is
        /// allowed, any further byte throws.
        /// </summary>
        private static Dictionary<string, object> ReadJson(Stream stream)
        {
            if (stream == null)
                throw new InvalidDataException("授权服务未返回内容。");
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[2048];
                int read;
                while ((read = stream.Read(
                    buffer, 0, buffer.Length)) > 0)
                {
                    if (ms.Length + read > MaxResponseBytes)
                        throw new InvalidDataException("授权服务响应过大。");
                    ms.Write(buffer, 0, read);
                }
                // Callers test values with is int, is bool and is string, so quoted numbers or
                // integers too large for int fail those checks.
                return new JavaScriptSerializer().Deserialize<
                    Dictionary<string, object>>(
                    Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        /// <summary>
        /// Writes the whole current state; callers other than the constructor hold gate so the
        /// fields are read together. The JSON goes to a .tmp sibling first and is then swapped in,
        /// so a failure mid-write leaves the previous file in place.
        /// </summary>
        private void Save()
        {
            string folder = Path.GetDirectoryName(StoragePath);
            Directory.CreateDirectory(folder);
            SavedLicense saved = new SavedLicense {
                InstallationId = installationId,
                Username = username,
                AccountId = accountId,
                Lease = leaseToken };
            // With no credential the protected field stays null, which the constructor treats as
            // logged out.
            if (!string.IsNullOrEmpty(accountCredential))
                saved.ProtectedAccountCredential = Convert.ToBase64String(
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(accountCredential),
                        null,
                        DataProtectionScope.CurrentUser));
            string temporary = StoragePath + ".tmp";
            // UTF-8 without a byte-order mark.
            File.WriteAllText(
                temporary,
                new JavaScriptSerializer().Serialize(saved),
                new UTF8Encoding(false));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file instead.
            if (File.Exists(StoragePath))
                File.Replace(temporary, StoragePath, null);
            else File.Move(temporary, StoragePath);
        }

        /// <summary>
        /// Under the per-user application data folder, so each Windows user has their own
        /// installation id and account.
        /// </summary>
        private static string StoragePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData),
                    "ShallowSeaWallpaper",
                    "license-client.json");
            }
        }

        private static bool ValidUsername(string value)
        {
            return value != null && UsernamePattern.IsMatch(value);
        }

        private static bool ValidAccountCredential(string value)
        {
            return value != null &&
                CredentialPattern.IsMatch(value);
        }

        internal void Register(string requestedUsername, string password)
        {
            Authenticate(
                "account/register",
                requestedUsername,
                password);
        }

        internal void Login(string requestedUsername, string password)
        {
            Authenticate(
                "account/login",
                requestedUsername,
                password);
        }

        private void Authenticate(
            string operation,
            string requestedUsername,
            string password)
        {
            // Trimmed and lowercased before validation, so " Alice " is sent as "alice"; the
            // password is sent unchanged.
            string normalizedUsername =
                (requestedUsername ?? "").Trim().ToLowerInvariant();
            if (!ValidUsername(normalizedUsername))
                throw new InvalidOperationException(
                    "账号名需为 3–32 位字母、数字、下划线或短横线，" +
                    "且以字母或数字开头。");
            ValidatePassword(password);
            // Saves state, including the installation id, before the request, so the id the lease
            // will be bound to is on disk even if the constructor's first save failed.
            lock (gate) Save();
            Dictionary<string, object> result = Post(
                operation,
                new Dictionary<string, object> {
                    { "username", normalizedUsername },
                    { "password", password },
                    { "installationId", installationId }
                });
            // Zero means no account is expected, so whatever account the service returns is
            // accepted and replaces any current one.
            AcceptAccount(result, 0);
        }

        private static bool HasControlCharacter(string value)
        {
            foreach (char c in value)
            {
                if (char.IsControl(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects null, whitespace-only, under 8 or over 128 UTF-16 characters, and any control
        /// character such as a tab or newline.
        /// </summary>
        private static void ValidatePassword(string password)
        {
            if (string.IsNullOrWhiteSpace(password) ||
                password.Length < 8 || password.Length > 128 ||
                HasControlCharacter(password))
                throw new InvalidOperationException(
                    "密码需为 8–128 位，不能全为空格或包含控制字符。");
        }

        internal void ChangePassword(
            string currentPassword,
            string newPassword)
        {
            // Both passwords are checked locally first; a wrong but well-formed current password
            // comes back from Post as InvalidOperationException, not a rejected session, so the
            // login survives.
            ValidatePassword(currentPassword);
            ValidatePassword(newPassword);
            string credential;
            int savedAccountId;
            lock (gate)
            {
                credential = accountCredential;
                savedAccountId = accountId;
            }
            if (string.IsNullOrEmpty(credential))
                throw new InvalidOperationException("请先登录账号。");
            Dictionary<string, object> result = Post(
                "account/change-password",
                new Dictionary<string, object> {
                    { "credential", credential },
                    { "installationId", installationId },
                    { "currentPassword", currentPassword },
                    { "newPassword", newPassword }
                });
            AcceptAccount(result, savedAccountId);
        }

        /// <summary>
        /// Reports the client as active and does nothing when logged out; a reply without online
        /// set to true raises InvalidDataException, which leaves the account in place.
        /// </summary>
        internal void Heartbeat()
        {
            string credential;
            int savedAccountId;
            lock (gate)
            {
                credential = accountCredential;
                savedAccountId = accountId;
            }
            if (string.IsNullOrEmpty(credential)) return;
            try
            {
                Dictionary<string, object> result = Post(
                    "account/heartbeat",
                    new Dictionary<string, object> {
                        { "credential", credential },
                        { "installationId", installationId }
                    });
                object online;
                if (result == null ||
                    !result.TryGetValue("online", out online) ||
                    !(online is bool) || !(bool)online)
                    throw new InvalidDataException(
                        "授权服务返回了无效的在线状态。");
            }
            catch (LicenseRejectedException)
            {
                lock (gate)
                {
                    // Beyond Refresh's check, the account id must also be unchanged before
                    // clearing.
                    if (accountCredential == credential &&
                        accountId == savedAccountId) ClearAccount();
                }
                throw;
            }
        }

        /// <summary>
        /// Validates a session reply and installs it. All four fields are required and typed; the
        /// lease must verify for this installation and name the reply's account, and, when
        /// expectedAccountId is positive, that account too.
        /// </summary>
        private void AcceptAccount(
            Dictionary<string, object> result,
            int expectedAccountId)
        {
            object tokenValue, credentialValue, userValue, accountValue;
            if (result == null ||
                !result.TryGetValue("lease", out tokenValue) ||
                !result.TryGetValue("credential", out credentialValue) ||
                !result.TryGetValue("username", out userValue) ||
                !result.TryGetValue("accountId", out accountValue) ||
                !(tokenValue is string) ||
                !(credentialValue is string) ||
                !(userValue is string) || !(accountValue is int) ||
                !ValidAccountCredential((string)credentialValue) ||
                !ValidUsername((string)userValue) || (int)accountValue <= 0)
                throw new InvalidDataException(
                    "授权服务返回了无效的账号会话。");
            string token = (string)tokenValue;
            // The RSA verification runs outside the lock; only the commit below is locked.
            LicenseLease lease = LicenseLease.Verify(
                token,
                installationId,
                DateTimeOffset.UtcNow);
            if (lease == null || lease.AccountId != (int)accountValue ||
                (expectedAccountId > 0 &&
                    expectedAccountId != (int)accountValue))
                throw new InvalidDataException(
                    "授权服务返回了无效的签名权益。");
            lock (gate)
            {
                // Re-checked under the lock: if the account changed while the request was in
                // flight, for example Logout setting it to 0, the reply is dropped silently.
                if (expectedAccountId > 0 &&
                    accountId != expectedAccountId) return;
                username = (string)userValue;
                accountId = (int)accountValue;
                accountCredential = (string)credentialValue;
                leaseToken = token;
                Save();
            }
        }

        /// <summary>
        /// Local state is cleared first, so the client is logged out even when the service is
        /// unreachable; the server call is best effort and every failure is ignored.
        /// </summary>
        internal void Logout()
        {
            string credential;
            lock (gate)
            {
                credential = accountCredential;
                ClearAccount();
            }
            if (string.IsNullOrEmpty(credential)) return;
            try
            {
                Post("account/logout",
                    new Dictionary<string, object> {
                        { "credential", credential },
                        { "installationId", installationId }
                    });
            }
            catch { }
        }

        /// <summary>
        /// Callers hold gate; all account fields are wiped but the installation id stays, then the
        /// state is saved.
        /// </summary>
        private void ClearAccount()
        {
            username = null;
            accountId = 0;
            accountCredential = null;
            leaseToken = null;
            Save();
        }
    }

    /// <summary>
    /// Marks a reply that revokes the current session or license, as opposed to input or transient
    /// errors reported as InvalidOperationException.
    /// </summary>
    internal sealed class LicenseRejectedException : Exception
    {
        internal LicenseRejectedException(
            string message, Exception inner)
            : base(message, inner) { }
    }

    /// <summary>
    /// Signature-checked view of a lease token; instances come only from Verify and have private
    /// setters.
    /// </summary>
    internal sealed class LicenseLease
    {
        internal string Token { get; private set; }
        internal int AccountId { get; private set; }
        internal bool AllThemes { get; private set; }
        internal bool AllFeatures { get; private set; }
        internal bool Clownfish { get; private set; }
        /// <summary>
        /// Optional earlier cutoff for the AllThemes and AllFeatures grants; per-theme grants and
        /// an explicit Clownfish flag use ExpiresAt alone.
        /// </summary>
        internal DateTimeOffset? AllExpiresAt { get; private set; }
        /// <summary>
        /// Five slots indexed by theme id; Verify sets only ids 1 to 4, so slot 0 stays false.
        /// </summary>
        internal bool[] Themes { get; private set; }
        internal DateTimeOffset ExpiresAt { get; private set; }

        internal bool Allows(int themeId)
        {
            return Allows(themeId, DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Rules apply in order: theme 4 is never allowed even when listed, theme 3 needs only an
        /// unexpired lease with an account, theme 0 is always allowed, and negative ids or any
        /// theme after ExpiresAt fail. Then AllThemes grants everything until AllExpiresAt, if set,
        /// and otherwise the themes list decides. Example: themes [1] with AllThemes false allows 1
        /// but not 2.
        /// </summary>
        internal bool Allows(int themeId, DateTimeOffset now)
        {
            if (themeId == 4) return false;
            if (themeId == 3)
                return AccountId > 0 && now < ExpiresAt;
            if (themeId == 0) return true;
            if (themeId < 1 || now >= ExpiresAt) return false;
            if (AllThemes && (AllExpiresAt == null ||
                now < AllExpiresAt.Value)) return true;
            return themeId < Themes.Length && Themes[themeId];
        }

        internal bool AllowsPaidFeatures()
        {
            return AllowsPaidFeatures(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Needs the AllFeatures flag, an unexpired lease, and, when AllExpiresAt is set, a time
        /// before it.
        /// </summary>
        internal bool AllowsPaidFeatures(DateTimeOffset now)
        {
            return AllFeatures && now < ExpiresAt &&
                (!AllExpiresAt.HasValue || now < AllExpiresAt.Value);
        }

        /// <summary>
        /// An explicit Clownfish flag lasts until ExpiresAt; when only AllFeatures grants it,
        /// AllExpiresAt also applies. Example: Clownfish false, AllFeatures true and AllExpiresAt
        /// passed gives false.
        /// </summary>
        internal bool AllowsClownfish(DateTimeOffset now)
        {
            return (Clownfish || AllFeatures) && now < ExpiresAt &&
                (Clownfish || !AllExpiresAt.HasValue ||
                    now < AllExpiresAt.Value);
        }

        internal bool AllowsClownfish()
        {
            return AllowsClownfish(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Uses the embedded RSA public key; the overload below takes the key as a parameter.
        /// </summary>
        internal static LicenseLease Verify(
            string token,
            string installationId,
            DateTimeOffset now)
        {
            return Verify(token, installationId, now,
                "<RSAKeyValue><Modulus>qs3I5kLnc9qFgpBDlwvqTJzzYZ1Z0hsetMt9HU+aM8VR4qUxEG+JaIQZhua/FTh+CkFKgefGMo7c9hKrxd/e9j4O5z+U7w0pvN/LD6HjG1n2hsDAagUAVJbOEe3yMLuXsecyBO86vJIfhZKPx80qR7lyOInEiV0sIH+hT67b4IXhZLEATjhaHl+qQzjzxABqXNhIUVuPr3ShigUuNTqahkR1IN/k8hxN8cHdx1sZF+6CcDeCY5M+9shCtSXpibdiUYlyPovovEQjHo+0/AwgUx47nxr6s7/r3SHnaTx3Sol8qRyzJCmyEz9xnv8ZaNqRao45UvYzOG07oeuRmwNh44Jz1A12legXsgSUaZOSG6EBI/K1rlXFX794eTFtKazbHHZWQpOoEA29I/v2ByomX2M2QRdocdkyO+Dky4TOnNjDNTkbbXJ8aVgFGc7LGfWDUMb2N3VwugFOh8r2bwqLmQiQgx/oUkf+ipkqryHP7V6pyerpH1gcRTHGVd3xdSiv</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>\n");
        }

        /// <summary>
        /// Returns a lease only if every check passes and null otherwise, letting no exception out.
        /// The token is base64url(payload) + "." + base64url(signature), the signature being RSA
        /// over the payload bytes with SHA-256, and the payload a JSON object.
        /// </summary>
        internal static LicenseLease Verify(
            string token,
            string installationId,
            DateTimeOffset now,
            string publicKeyXml)
        {
            // Size limits come before any decoding: 8192 characters for the token, then 4096 bytes
            // of payload and 1024 bytes of signature.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 8192 ||
                string.IsNullOrWhiteSpace(installationId)) return null;
            string[] parts = token.Split('.');
            if (parts.Length != 2) return null;
            byte[] payload;
            byte[] signature;
            try
            {
                payload = FromBase64Url(parts[0]);
                signature = FromBase64Url(parts[1]);
                if (payload.Length == 0 || payload.Length > 4096 ||
                    signature.Length == 0 || signature.Length > 1024)
                    return null;
                using (RSACryptoServiceProvider rsa =
                    new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of the persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    if (!rsa.VerifyData(payload,
                        CryptoConfig.MapNameToOID("SHA256"), signature))
                        return null;
                }
            }
            catch { return null; }

            Dictionary<string, object> data;
            try
            {
                data = new JavaScriptSerializer()
                    { MaxJsonLength = 4096 }.Deserialize<
                    Dictionary<string, object>>(
                    Encoding.UTF8.GetString(payload));
            }
            catch { return null; }
            // schema must be the integer 1 and installationId must equal this installation's id
            // exactly, so a lease from another installation is refused.
            if (data == null || !HasInt(data, "schema", 1) ||
                !HasString(data, "installationId", installationId))
                return null;

            object accountValue;
            int accountId = 0;
            // accountId is optional and stays 0 when absent, which CurrentLease treats as no
            // lease; a present non-int or non-positive value invalidates the whole token.
            if (data.TryGetValue("accountId", out accountValue))
            {
                if (!(accountValue is int) || (int)accountValue <= 0)
                    return null;
                accountId = (int)accountValue;
            }
            object allValue;
            if (!data.TryGetValue("all", out allValue) ||
                !(allValue is bool))
                return null;
            bool all = (bool)allValue;
            object allFeaturesValue;
            // Absent means false; present but not a bool rejects the token, checked just below;
            // clownfish follows the same rule.
            bool allFeatures = data.TryGetValue(
                    "allFeatures", out allFeaturesValue) &&
                allFeaturesValue is bool && (bool)allFeaturesValue;
            if (data.ContainsKey("allFeatures") &&
                !(allFeaturesValue is bool)) return null;
            object clownfishValue;
            bool clownfish = data.TryGetValue(
                    "clownfish", out clownfishValue) &&
                clownfishValue is bool && (bool)clownfishValue;
            if (data.ContainsKey("clownfish") &&
                !(clownfishValue is bool)) return null;
            DateTimeOffset issuedAt;
            DateTimeOffset expiresAt;
            // issuedAt may be at most 5 minutes ahead of now; expiresAt must be in the future and
            // no later than 7 days 5 minutes after issuedAt. Example: issued day 1 at 10:00 allows
            // expiry up to day 8 at 10:05.
            if (!ReadUtc(data, "issuedAt", out issuedAt) ||
                !ReadUtc(data, "expiresAt", out expiresAt) ||
                issuedAt > now.AddMinutes(5) ||
                expiresAt <= now || expiresAt > issuedAt.AddDays(7.0)
                    .AddMinutes(5)) return null;
            DateTimeOffset? allExpiresAt = null;
            // allExpiresAt is allowed only alongside all or allFeatures and must come after
            // issuedAt; it may lie past expiresAt, in which case ExpiresAt still ends the lease.
            if (data.ContainsKey("allExpiresAt"))
            {
                DateTimeOffset parsedAllExpiresAt;
                if ((!all && !allFeatures) || !ReadUtc(data,
                        "allExpiresAt", out parsedAllExpiresAt) ||
                    parsedAllExpiresAt <= issuedAt)
                    return null;
                allExpiresAt = parsedAllExpiresAt;
            }

            bool[] themes = new bool[5];
            object themesValue;
            // themes is required even when all is true; a string is enumerable too, so it is
            // excluded explicitly. An empty list is valid.
            if (!data.TryGetValue("themes", out themesValue) ||
                !(themesValue is IEnumerable) ||
                themesValue is string)
                return null;
            // Each entry must be an int from 1 to 4; duplicates set the same slot again, and a
            // JSON object would enumerate as key-value pairs and fail.
            foreach (object item in (IEnumerable)themesValue)
            {
                if (!(item is int) || (int)item < 1 || (int)item > 4)
                    return null;
                themes[(int)item] = true;
            }
            return new LicenseLease {
                Token = token,
                AccountId = accountId,
                AllThemes = all,
                AllFeatures = allFeatures,
                Clownfish = clownfish,
                AllExpiresAt = allExpiresAt,
                Themes = themes,
                ExpiresAt = expiresAt
            };
        }

        private static bool HasInt(
            Dictionary<string, object> data,
            string key,
            int value)
        {
            object raw;
            return data.TryGetValue(key, out raw) &&
                raw is int && (int)raw == value;
        }

        /// <summary>
        /// Ordinal, case-sensitive; a non-string value compares as null, which never equals the
        /// non-blank id Verify passes.
        /// </summary>
        private static bool HasString(
            Dictionary<string, object> data,
            string key,
            string value)
        {
            object raw;
            return data.TryGetValue(key, out raw) &&
                string.Equals(
                    raw as string,
                    value,
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires a string; one without an offset is read as UTC, one with an offset is converted
        /// to UTC, and only a zero-offset result is accepted.
        /// </summary>
        private static bool ReadUtc(
            Dictionary<string, object> data,
            string key,
            out DateTimeOffset result)
        {
            result = default(DateTimeOffset);
            object raw;
            if (!data.TryGetValue(key, out raw) || !(raw is string))
                return false;
            if (!DateTimeOffset.TryParse(
                    (string)raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal,
                    out result)) return false;
            return result.Offset == TimeSpan.Zero;
        }

        /// <summary>
        /// Takes only the URL-safe alphabet without padding, maps - and _ back to + and /, and
        /// restores padding. Example: 10 characters give 10 % 4 = 2, so (4 - 2) % 4 = 2 '=' are
        /// appended; 8 characters get none. Any FormatException is caught by Verify.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            if (value.Length == 0 || value.Length > 8192)
                throw new FormatException();
            foreach (char c in value)
            {
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') || c == '-' || c == '_')
                    continue;
                throw new FormatException();
            }
            string padded = value.Replace('-', '+').Replace('_', '/');
            padded = padded.PadRight(
                padded.Length + ((4 - padded.Length % 4) % 4), '=');
            return Convert.FromBase64String(padded);
        }
    }
}
