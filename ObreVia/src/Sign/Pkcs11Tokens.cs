/*
 * Lists signing identities found on PKCS#11 tokens and signs data with their private keys, asking
 * the user for a PIN when a token needs one. A static lock guards a cache of loaded modules keyed
 * by library path. Identities and Sign load modules on demand, and any module error unloads that
 * module so the next call loads it again. Each module pairs X.509 certificates with key objects by
 * CKA_ID, and for signing keeps one logged-in session per token while opening a short-lived
 * session for each signature. Sign loops on TrySign, which returns either a signature or a request
 * for a PIN; the PIN prompt runs on the UI thread.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Foundation;
using ObreVia.Resources;
using Avalonia.Threading;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.LowLevelAPI80;
using MechanismParams = Net.Pkcs11Interop.LowLevelAPI80.MechanismParams;

namespace ObreVia.Sign;

/// <summary>
/// Jetons PKCS#11 sous Linux. Le code PIN est demandé à l'écran.
/// </summary>
public static class Pkcs11Tokens
{
    /// <summary>Demande le code PIN du jeton. <c>null</c> = renoncer.</summary>
    internal static Func<Pkcs11Token, string?, string?> AskPin { get; set; } = AskOnScreen;

    /// <summary>
    /// Serializes every access to Loaded and every call into a loaded module. Identities waits at
    /// most three seconds for it; the other members wait without limit.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Entries are added by Module and removed by Unload or Release, always with Gate held.
    /// </summary>
    private static readonly Dictionary<string, Pkcs11Module> Loaded = new();

    /// <summary>
    /// The resolver applies only to the Pkcs11Interop assembly; returning IntPtr.Zero for any other
    /// name leaves the runtime's default lookup in place.
    /// </summary>
    static Pkcs11Tokens()
    {
        // Pkcs11Interop loads modules through "libdl", which glibc 2.34 and later ship only as
        // libdl.so.2; without this every module fails to load and no token is ever listed.
        System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
            (name, _, _) => name == "libdl" ? System.Runtime.InteropServices.NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
    }

    /// <summary>
    /// Yields an empty list when module discovery throws, when no module is found, or when Gate
    /// stays busy for three seconds. A signature in progress, such as a PIN typed on a reader's
    /// keypad inside TrySign, therefore gives an empty listing instead of a hang.
    /// </summary>
    public static IEnumerable<SigningIdentity> Identities()
    {
        var result = new List<SigningIdentity>();
        IReadOnlyList<string> modules;
        try { modules = Pkcs11Modules.Find(); }
        catch (Exception caught)
        {
            Log.Write(caught);
            return result;
        }
        if (modules.Count == 0) return result;
        if (!Monitor.TryEnter(Gate, TimeSpan.FromSeconds(3))) return result;
        try
        {
            foreach (string path in modules)
            {
                // A failing module is logged and unloaded, and identities from the other modules
                // are still returned.
                try { result.AddRange(Module(path).Identities()); }
                catch (Exception caught)
                {
                    Log.Write(new InvalidOperationException(
                        $"PKCS#11 module {path}: {caught.Message}", caught));
                    Unload(path);
                }
            }
        }
        finally { Monitor.Exit(Gate); }
        return result;
    }

    /// <summary>
    /// Disposes every cached module and empties the cache; a module that fails to dispose is logged
    /// and does not stop the others.
    /// </summary>
    public static void Release()
    {
        lock (Gate)
        {
            foreach (Pkcs11Module module in Loaded.Values)
            {
                try { module.Dispose(); }
                catch (Exception caught) { Log.Write(caught); }
            }
            Loaded.Clear();
        }
    }

    internal static bool IsLoaded(string path)
    {
        lock (Gate) return Loaded.ContainsKey(path);
    }

    /// <summary>
    /// Caller must hold Gate. Each path is loaded once and reused until Unload or Release drops it.
    /// </summary>
    private static Pkcs11Module Module(string path)
    {
        if (!Loaded.TryGetValue(path, out Pkcs11Module? module))
        {
            module = new Pkcs11Module(path);
            Loaded[path] = module;
        }
        return module;
    }

    /// <summary>
    /// Caller must hold Gate. A path that is not cached does nothing.
    /// </summary>
    private static void Unload(string path)
    {
        if (Loaded.Remove(path, out Pkcs11Module? module))
        {
            try { module.Dispose(); }
            catch (Exception caught) { Log.Write(caught); }
        }
    }

    /// <summary>
    /// The PIN starts as null, so the first TrySign tries without one. A step with no signature
    /// asks for a PIN, and its Problem text is shown in the prompt. A null answer cancels. Example:
    /// wrong PIN entered twice, then the right one: attempt 0 asks, attempts 1 and 2 report a wrong
    /// PIN, attempt 3 signs. After twelve attempts the wrong-PIN error is thrown.
    /// </summary>
    internal static byte[] Sign(Pkcs11Token token, byte[] keyId, CKM mechanism, PssParameters? pss,
        byte[] data)
    {
        string? pin = null;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            SignStep step;
            try
            {
                // Only TrySign runs under the lock, so the PIN dialog never holds Gate.
                lock (Gate)
                    step = Module(token.ModulePath).TrySign(token, keyId, mechanism, pss, data, pin);
            }
            catch (Pkcs11Exception caught)
            {
                // The module is unloaded, which drops its kept sessions, and the return code is
                // turned into a user message by Refused. CryptographicExceptions raised by TrySign
                // itself, such as an unplugged token or a locked PIN, pass through and leave the
                // module loaded.
                lock (Gate) Unload(token.ModulePath);
                throw new CryptographicException(Refused(caught.RV, token), caught);
            }
            catch (Exception caught) when (caught is not CryptographicException)
            {
                lock (Gate) Unload(token.ModulePath);
                throw new CryptographicException(
                    string.Format(Strings.Linux_TokenRefused, caught.Message), caught);
            }
            if (step.Signature is { } signature) return signature;
            pin = AskPin(token, step.Problem)
                  ?? throw new CryptographicException(Strings.Linux_SigningCancelled);
        }
        throw new CryptographicException(Strings.Linux_PinWrong);
    }

    /// <summary>
    /// Return codes not listed here show their CKR name inside the generic refusal message.
    /// </summary>
    private static string Refused(CKR result, Pkcs11Token token) => result switch
    {
        CKR.CKR_PIN_LOCKED => Strings.Linux_PinLocked,
        CKR.CKR_DEVICE_REMOVED or CKR.CKR_SESSION_HANDLE_INVALID or CKR.CKR_TOKEN_NOT_PRESENT =>
            string.Format(Strings.Linux_TokenNotPlugged, token.DisplayName),
        CKR.CKR_KEY_TYPE_INCONSISTENT or CKR.CKR_KEY_FUNCTION_NOT_PERMITTED
            or CKR.CKR_MECHANISM_INVALID or CKR.CKR_MECHANISM_PARAM_INVALID =>
            Strings.Linux_TokenCannotSign,
        CKR.CKR_FUNCTION_CANCELED => Strings.Linux_SigningCancelled,
        _ => string.Format(Strings.Linux_TokenRefused, result)
    };

    /// <summary>
    /// Une tentative de signature. <c>Problem</c> porte le motif d'une nouvelle demande du
    /// code PIN.
    /// </summary>
    private readonly record struct SignStep(byte[]? Signature, string? Problem);

    /// <summary>
    /// Une bibliothèque PKCS#11 chargée. Déchargée, elle reste référencée jusqu'à la fin du
    /// processus.
    /// </summary>
    private sealed class Pkcs11Module : IDisposable
    {
        /// <summary>
        /// Shared by every module instance; entries are only ever added.
        /// </summary>
        private static readonly List<object> Retired = new();

        private readonly string _path;
        private readonly IPkcs11Library _library;
        /// <summary>
        /// Low-level handle on the same library path, created on the first signature. It drives
        /// C_SignInit, the context-specific C_Login and C_Sign using session ids taken from the
        /// high-level sessions.
        /// </summary>
        private Pkcs11Library? _lowLevel;
        private readonly Pkcs11InteropFactories _factories = new();
        /// <summary>
        /// One session per token, kept open across signatures so the user login persists; Dispose
        /// logs these sessions out and closes them.
        /// </summary>
        private readonly Dictionary<Pkcs11Token, ISession> _logins = new();

        public Pkcs11Module(string path)
        {
            _path = path;
            // The library is initialized for single-threaded use; every call into it is made while
            // Gate is held.
            _library = _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, path, AppType.SingleThreaded);
        }

        public List<SigningIdentity> Identities()
        {
            var result = new List<SigningIdentity>();
            foreach (ISlot slot in _library.GetSlotList(SlotsType.WithTokenPresent))
            {
                // A slot whose token cannot be read is logged and skipped.
                try { result.AddRange(Identities(slot)); }
                catch (Pkcs11Exception caught)
                {
                    Log.Write(new InvalidOperationException(
                        $"PKCS#11 module {_path}, slot {slot.SlotId}: {caught.RV}", caught));
                }
            }
            return result;
        }

        private List<SigningIdentity> Identities(ISlot slot)
        {
            var info = slot.GetTokenInfo();
            // Uninitialized tokens yield no identities.
            if (!info.TokenFlags.TokenInitialized) return new List<SigningIdentity>();
            Pkcs11Token token = TokenOf(info);

            using var session = slot.OpenSession(SessionType.ReadOnly);
            var found = new List<(X509Certificate2 Certificate, byte[] Id)>();
            foreach (IObjectHandle handle in session.FindAllObjects(new List<IObjectAttribute>
                     {
                         _factories.ObjectAttributeFactory.Create(
                             CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                         _factories.ObjectAttributeFactory.Create(
                             CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                     }))
            {
                IList<IObjectAttribute> attributes = session.GetAttributeValue(handle, new List<CKA>
                {
                    CKA.CKA_VALUE, CKA.CKA_ID
                });
                // Certificates whose value is unreadable or empty are skipped, and DER that fails
                // to decode is ignored by the empty catch below.
                if (attributes[0].CannotBeRead) continue;
                byte[]? der = attributes[0].GetValueAsByteArray();
                if (der is not { Length: > 0 }) continue;
                try
                {
                    X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(der);
                    // An unreadable or null ID becomes an empty array, and such certificates are
                    // dropped later.
                    found.Add((certificate, !attributes[1].CannotBeRead
                        ? attributes[1].GetValueAsByteArray() ?? Array.Empty<byte>()
                        : Array.Empty<byte>()));
                }
                catch (CryptographicException) { }
            }
            var privateKeys = Ids(session, CKO.CKO_PRIVATE_KEY);
            var publicKeys = Ids(session, CKO.CKO_PUBLIC_KEY);
            // Under the PKCS#11 standard, private objects may stay invisible until the user logs
            // in, so the private-key IDs can be empty on a logged-out token.
            bool guessByAuthority = info.TokenFlags.LoginRequired && !IsLoggedIn(session);

            var result = new List<SigningIdentity>();
            foreach ((X509Certificate2 certificate, byte[] id) in found)
            {
                if (id.Length == 0) continue;
                // Hex strings let byte IDs be compared by value against the sets built by Ids.
                string key = Convert.ToHexString(id);
                // A certificate is kept when a private key shares its ID. Otherwise it is kept
                // only if it is not a CA certificate and either a public key shares its ID or
                // guessing is on. Example: a logged-out token holds an end-entity certificate with
                // ID 01 and no visible keys; it is kept. A CA certificate in the same situation is
                // dropped.
                if (!privateKeys.Contains(key)
                    && !((publicKeys.Contains(key) || guessByAuthority) && !IsAuthority(certificate)))
                    continue;
                // Certificates for which no key wrapper can be built are skipped.
                AsymmetricAlgorithm? algorithm = Pkcs11Key.For(certificate, token, id);
                if (algorithm is null) continue;
                // Every other certificate on the token is offered as a chain candidate, in the
                // order it was found; Chain() keeps only those the signer's chain reaches.
                var chain = found.Where(other => other.Certificate != certificate)
                    .Select(other => other.Certificate).ToList();
                result.Add(new SigningIdentity(
                    certificate, SigningIdentity.Source.SmartCard, chain, algorithm));
            }
            return result;
        }

        /// <summary>Les <c>CKA_ID</c> des objets d'un type donné sur le jeton.</summary>
        private HashSet<string> Ids(ISession session, CKO type)
        {
            var result = new HashSet<string>();
            foreach (IObjectHandle handle in session.FindAllObjects(new List<IObjectAttribute>
                     {
                         _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, type)
                     }))
            {
                IObjectAttribute attribute = session.GetAttributeValue(handle, new List<CKA>
                {
                    CKA.CKA_ID
                })[0];
                // Unreadable or empty IDs are left out of the set.
                byte[]? value = attribute.CannotBeRead ? null : attribute.GetValueAsByteArray();
                if (value is { Length: > 0 }) result.Add(Convert.ToHexString(value));
            }
            return result;
        }

        /// <summary>
        /// Returns false when the certificate has no basic constraints extension.
        /// </summary>
        private static bool IsAuthority(X509Certificate2 certificate) =>
            certificate.Extensions.OfType<X509BasicConstraintsExtension>()
                .FirstOrDefault()?.CertificateAuthority ?? false;

        /// <summary>
        /// Null token fields become empty strings. TrySign finds the slot again by comparing this
        /// value with ==.
        /// </summary>
        private Pkcs11Token TokenOf(ITokenInfo info) => new(
            _path,
            info.SerialNumber?.Trim() ?? "",
            info.Label?.Trim() ?? "",
            info.Model?.Trim() ?? "");

        /// <summary>
        /// A session counts as logged in only in one of the two user-functions states, read-only or
        /// read-write.
        /// </summary>
        private static bool IsLoggedIn(ISession session)
        {
            CKS state = session.GetSessionInfo().State;
            return state == CKS.CKS_RO_USER_FUNCTIONS || state == CKS.CKS_RW_USER_FUNCTIONS;
        }

        /// <param name="pin">
        /// <c>null</c> tant qu'aucun code n'a été saisi ; une chaîne vide reste un code.
        /// </param>
        public SignStep TrySign(Pkcs11Token token, byte[] keyId, CKM mechanism, PssParameters? pss,
            byte[] data, string? pin)
        {
            // Scans every slot with a token present, so the token is found in whichever slot
            // currently holds it.
            ISlot? slot = null;
            ITokenInfo? info = null;
            foreach (ISlot candidate in _library.GetSlotList(SlotsType.WithTokenPresent))
            {
                ITokenInfo candidateInfo = candidate.GetTokenInfo();
                if (TokenOf(candidateInfo) == token)
                {
                    slot = candidate;
                    info = candidateInfo;
                    break;
                }
            }
            if (slot is null || info is null)
                throw new CryptographicException(
                    string.Format(Strings.Linux_TokenNotPlugged, token.DisplayName));

            ITokenFlags flags = info.TokenFlags;
            // The kept session is reused across calls. If it has become invalid, a later call
            // throws a Pkcs11Exception, and Sign then unloads the module, which discards this
            // session.
            if (!_logins.TryGetValue(token, out ISession? session))
            {
                session = slot.OpenSession(SessionType.ReadOnly);
                _logins[token] = session;
            }

            // A locked PIN throws. A protected authentication path logs in with no PIN so the
            // reader asks for it. Otherwise, with no PIN yet, the step asks Sign for one, adding a
            // final-try warning when the token flags it, and a wrong PIN returns a step that makes
            // Sign ask again.
            if (flags.LoginRequired && !IsLoggedIn(session))
            {
                if (flags.UserPinLocked)
                    throw new CryptographicException(Strings.Linux_PinLocked);
                if (flags.ProtectedAuthenticationPath)
                    Login(session, CKU.CKU_USER, null);
                else
                {
                    if (pin is null) return new SignStep(null, flags.UserPinFinalTry
                        ? Strings.Linux_PinFinalTry : null);
                    try { Login(session, CKU.CKU_USER, pin); }
                    catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        return new SignStep(null, WrongPin(slot));
                    }
                    catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_LOCKED)
                    {
                        throw new CryptographicException(Strings.Linux_PinLocked, e);
                    }
                }
            }

            using ISession work = slot.OpenSession(SessionType.ReadOnly);
            // A fresh session is used for each signature. Under PKCS#11, login state belongs to
            // the token for the whole application, so this session is already logged in through
            // the kept one.
            IList<IObjectHandle> keys = work.FindAllObjects(new List<IObjectAttribute>
            {
                _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                _factories.ObjectAttributeFactory.Create(CKA.CKA_ID, keyId)
            });
            if (keys.Count == 0)
                throw new CryptographicException(Strings.Linux_TokenKeyMissing);
            // When several private keys share the ID, the first one found is used.
            IObjectHandle key = keys[0];

            // CKA_ALWAYS_AUTHENTICATE : la clé demande le code PIN à chaque signature.
            IObjectAttribute always = work.GetAttributeValue(key,
                new List<CKA> { CKA.CKA_ALWAYS_AUTHENTICATE })[0];
            // An unreadable attribute counts as false.
            bool perSignature = !always.CannotBeRead && always.GetValueAsBool();
            // A per-signature key still needs a PIN even when the user login is already done, so
            // the step asks Sign for one without any problem text.
            if (perSignature && pin is null && !flags.ProtectedAuthenticationPath)
                return new SignStep(null, null);

            _lowLevel ??= new Pkcs11Library(_path);
            // For PSS, the hash, MGF and salt length are passed as mechanism parameters; other
            // mechanisms are created without parameters.
            CK_MECHANISM m = pss is { } p
                ? CkmUtils.CreateMechanism(mechanism, new MechanismParams.CK_RSA_PKCS_PSS_PARAMS
                    { HashAlg = (uint)p.Hash, Mgf = (uint)p.Mgf, Len = p.SaltLength })
                : CkmUtils.CreateMechanism(mechanism);

            try
            {
                Check(_lowLevel.C_SignInit(work.SessionId, ref m, key.ObjectId), "C_SignInit");
            }
            finally
            {
                // Freed in finally, so the parameter memory is released whether C_SignInit
                // succeeds or throws.
                UnmanagedMemory.Free(ref m.Parameter);
                m.ParameterLen = 0;
            }

            if (perSignature)
            {
                byte[]? utf8 = flags.ProtectedAuthenticationPath || pin is null
                    ? null : System.Text.Encoding.UTF8.GetBytes(pin);
                CKR answer = _lowLevel.C_Login(work.SessionId, CKU.CKU_CONTEXT_SPECIFIC,
                    utf8, (ulong)(utf8?.Length ?? 0));
                if (answer == CKR.CKR_PIN_INCORRECT)
                    return new SignStep(null, WrongPin(slot));
                if (answer == CKR.CKR_PIN_LOCKED)
                    throw new CryptographicException(Strings.Linux_PinLocked);
                Check(answer, "C_Login");
            }

            // Two-call pattern: the first C_Sign with a null buffer only reports the needed size,
            // and the second fills the buffer and updates length. The result is cut to that final
            // length, so a buffer sized too large yields only the bytes actually written.
            ulong length = 0;
            Check(_lowLevel.C_Sign(work.SessionId, data, (ulong)data.Length,
                null, ref length), "C_Sign");
            byte[] output = new byte[length];
            Check(_lowLevel.C_Sign(work.SessionId, data, (ulong)data.Length,
                output, ref length), "C_Sign");
            return new SignStep(output.AsSpan(0, (int)length).ToArray(), null);
        }

        /// <param name="pin">
        /// <c>null</c> = sans code PIN (PIN saisi sur le lecteur) ; sinon le code saisi.
        /// </param>
        private static void Login(ISession session, CKU user, string? pin)
        {
            // A user who is already logged in is treated as a successful login.
            try { if (pin is null) session.Login(user, (byte[]?)null); else session.Login(user, pin); }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }
        }

        /// <summary>
        /// Le message à montrer après un code erroné : dernier essai ou code incorrect.
        /// </summary>
        private static string? WrongPin(ISlot slot)
        {
            // The token flags are read again after the failure. If they cannot be read, the
            // generic wrong-PIN message is returned.
            try
            {
                ITokenFlags flags = slot.GetTokenInfo().TokenFlags;
                if (flags.UserPinFinalTry)
                    return Strings.Linux_PinFinalTry;
            }
            catch (Pkcs11Exception) { }
            return Strings.Linux_PinWrong;
        }

        /// <summary>
        /// Turns a non-OK code into a Pkcs11Exception, which Sign maps through Refused before
        /// unloading the module.
        /// </summary>
        private static void Check(CKR result, string method)
        {
            if (result != CKR.CKR_OK) throw new Pkcs11Exception(method, result);
        }

        /// <summary>
        /// Kept sessions are logged out and closed with errors ignored. The library is then
        /// finalized through a new low-level handle, and both library objects are moved to Retired
        /// instead of being released.
        /// </summary>
        public void Dispose()
        {
            foreach (ISession session in _logins.Values)
            {
                try { if (IsLoggedIn(session)) session.Logout(); }
                catch (Pkcs11Exception) { }
                try { session.CloseSession(); }
                catch (Pkcs11Exception) { }
            }
            _logins.Clear();

            try
            {
                using var low = new Pkcs11Library(_path);
                // A missing library or entry point during finalization is ignored.
                low.C_Finalize(IntPtr.Zero);
            }
            catch (Exception e) when (e is Pkcs11Exception or DllNotFoundException
                or EntryPointNotFoundException) { }
            Retired.Add(_library);
            if (_lowLevel is not null) Retired.Add(_lowLevel);
            _lowLevel = null;
        }
    }

    /// <summary>
    /// When called off the UI thread, this blocks the caller until the dialog closes on the UI
    /// thread. A null problem shows the default detail text.
    /// </summary>
    private static string? AskOnScreen(Pkcs11Token token, string? problem)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => AskOnScreen(token, problem));
        return PasswordDialog.AskFor(AppWindows.Latest,
            string.Format(Strings.Linux_PinPrompt, token.DisplayName),
            problem ?? Strings.Linux_PinDetail, false);
    }
}
