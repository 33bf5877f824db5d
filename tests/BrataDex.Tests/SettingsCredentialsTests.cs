/*
 * Covers the credential commands, the API-key slot commands and two settings rules: integer
 * clamping with a reason, and the retry on the other key slot. Each test gets its own empty temp
 * folder, which holds the three config layers that LoadSettings reads. A command's effect is
 * checked by loading the settings again from disk, as the next program run would. Run drives a
 * command the way the command line does: resolve the command, bind its arguments, then execute it
 * with a fresh CommandContext.
 */
using System;
using System.IO;
using BrataDex.Cli;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Soap;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>Jobs 3-6 (credentials, API-key slots) and the settings and key policy they rest on.</summary>
    public class SettingsCredentialsTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance because of the GUID, so tests never see each other's config
        /// files; Dispose removes it with everything in it.
        /// </summary>
        private readonly string folder;

        public SettingsCredentialsTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "bratadex-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Loads the three config layers from the test folder: the program config, the shared
        /// config, then the user config under a "user" subfolder. Calling it again re-reads
        /// whatever earlier commands saved.
        /// </summary>
        private SettingsStore LoadSettings()
        {
            return SettingsStore.Load(Path.Combine(folder, "bratadex.exe.config"), Path.Combine(folder, "shared.config"), Path.Combine(folder, "user", "user.config"));
        }

        /// <summary>
        /// Builds the full argument vector with the command name first, because RawArguments.Parse
        /// expects it there. For example, Run("set-api-key-slot", s, "secondary") parses
        /// {"set-api-key-slot", "secondary"}. The CommandContext gets a new CredentialStore over
        /// the same settings and logs to run.log in the test folder.
        /// </summary>
        private int Run(string name, SettingsStore settings, params string[] args)
        {
            ICommand command = new CommandRegistry().Resolve(name);
            string[] all = new string[args.Length + 1];
            all[0] = name;
            Array.Copy(args, 0, all, 1, args.Length);
            command.Bind(RawArguments.Parse(all));
            CommandContext context = new CommandContext(settings, new CredentialStore(settings), new Logger(Path.Combine(folder, "run.log")), "test");
            return command.Execute(context);
        }

        [Fact]
        public void SetCredentialsFromAPasswordFileStoresBothProtectedAndDeletesTheFile()
        {
            string passwordFile = Path.Combine(folder, "pw.txt");
            File.WriteAllText(passwordFile, "\uFEFFgeheim-Ä\r\n");

            Assert.Equal(0, Run("set-credentials", LoadSettings(), "--seriennummer", "S-123", "--kundenpasswort-file", passwordFile));

            // Set-credentials must delete the password file once it has read it.
            Assert.False(File.Exists(passwordFile));
            string stored = File.ReadAllText(Path.Combine(folder, "user", "user.config"));
            // The password must not appear as plain text in the user config; only
            // GetCredentialSetting gives it back.
            Assert.DoesNotContain("geheim", stored);
            SettingsStore next = LoadSettings();
            Assert.Equal("S-123", next.GetCredentialSetting("SeriennummerEncrypted", ""));
            Assert.Equal("geheim-Ä", next.GetCredentialSetting("KundenpasswortEncrypted", ""));
        }

        [Fact]
        public void AnEmptyPasswordFileWithoutAStoredPasswordIsRefused()
        {
            string passwordFile = Path.Combine(folder, "empty.txt");
            File.WriteAllText(passwordFile, "  \r\n");

            Assert.Throws<ArgumentException>(() => Run("set-credentials", LoadSettings(), "--seriennummer", "S", "--kundenpasswort-file", passwordFile));
            Assert.False(File.Exists(passwordFile));
        }

        [Fact]
        public void ASavedSlotIsWhatTheNextRunReadsAndRotateSwitchesToSecondary()
        {
            Assert.Equal(0, Run("set-api-key-slot", LoadSettings(), "secondary"));
            // The credential store and logger are null because only the ApiKeys slot, read from
            // the reloaded settings, is checked.
            Assert.Equal(ApiKeySlot.Secondary, new CommandContext(LoadSettings(), null, null, "t").ApiKeys.ActiveSlot);

            Assert.Equal(0, Run("set-api-key-slot", LoadSettings(), "primary"));
            // With Primary saved, rotating must switch the slot and persist it as the text
            // "Secondary".
            Assert.Equal(0, Run("rotate-api-key", LoadSettings()));
            Assert.Equal("Secondary", LoadSettings().GetSetting("ApiKeyActiveSlot", ""));

            Assert.Equal(0, Run("api-key-status", LoadSettings()));
        }

        [Fact]
        public void AMistypedSlotIsRefusedOnTheCommandLineAndInTheSettings()
        {
            Assert.ThrowsAny<ArgumentException>(() => Run("set-api-key-slot", LoadSettings(), "tertiary"));
            ApiKeySlot slot;
            // Slot names only: the numeric form "1" does not parse.
            Assert.False(ApiKeyProvider.TryParseSlot("1", out slot));

            File.WriteAllText(Path.Combine(folder, "shared.config"), "<configuration><appSettings><add key=\"ApiKeyActiveSlot\" value=\"Tertiary\"/></appSettings></configuration>");
            CommandContext context = new CommandContext(LoadSettings(), null, null, "t");
            // Constructing the context with the bad "Tertiary" setting succeeds; the
            // InvalidOperationException comes only when ApiKeys is read.
            Assert.Throws<InvalidOperationException>(() => context.ApiKeys);
        }

        [Fact]
        public void GetIntClampsAndNamesTheReason()
        {
            File.WriteAllText(Path.Combine(folder, "bratadex.exe.config"),
                "<configuration><appSettings><add key=\"Low\" value=\"1\"/><add key=\"High\" value=\"9000\"/><add key=\"Bad\" value=\"x\"/><add key=\"Ok\" value=\"30\"/></appSettings></configuration>");
            SettingsStore settings = LoadSettings();
            string reason;

            // Limits are 5 to 600 with default 60: "1" clamps up to 5, "9000" down to 600, "x"
            // falls back to 60, "30" passes through, and a missing key gives 60. Only the first
            // three set a reason.
            Assert.Equal(5, settings.GetInt("Low", 60, 5, 600, out reason));
            Assert.Equal("below-minimum", reason);
            Assert.Equal(600, settings.GetInt("High", 60, 5, 600, out reason));
            Assert.Equal("above-maximum", reason);
            Assert.Equal(60, settings.GetInt("Bad", 60, 5, 600, out reason));
            Assert.Equal("not-a-number", reason);
            Assert.Equal(30, settings.GetInt("Ok", 60, 5, 600, out reason));
            Assert.Equal(string.Empty, reason);
            Assert.Equal(60, settings.GetInt("Missing", 60, 5, 600, out reason));
            Assert.Equal(string.Empty, reason);
        }

        [Fact]
        public void Status557OnTheActiveKeyIsRetriedOnceWithTheOtherSlot()
        {
            ApiKeyProvider provider = new ApiKeyProvider(ApiKeySlot.Primary);
            // Both slots need real keys built in, otherwise the runner has no second key to try.
            Assert.False(provider.IsPlaceholder(ApiKeySlot.Primary) || provider.IsPlaceholder(ApiKeySlot.Secondary), "the test build needs both API-key build properties");
            TorvozaClientSettings settings = new TorvozaClientSettings("https://h/", "S", "P", 60, false, "TorvozaTestEndpoint", folder, "", true, false);
            ApiKeyPolicyRunner runner = new ApiKeyPolicyRunner(provider, settings, new Logger(Path.Combine(folder, "run.log")));
            System.Collections.Generic.List<ApiKeySlot> tried = new System.Collections.Generic.List<ApiKeySlot>();

            // The delegate stands in for the service call: Primary answers "557" and Secondary
            // "000". The runner must try Primary, then Secondary exactly once, and return the
            // second result marked with its slot and the fallback flag.
            ServiceResult result = runner.Execute("list", key =>
            {
                tried.Add(key.Slot);
                ServiceResult attempt = new ServiceResult();
                attempt.Status = key.Slot == ApiKeySlot.Primary ? "557" : "000";
                return attempt;
            });

            Assert.Equal(new[] { ApiKeySlot.Primary, ApiKeySlot.Secondary }, tried.ToArray());
            Assert.Equal("000", result.Status);
            Assert.Equal("Secondary", result.ApiKeySlot);
            Assert.True(result.ApiKeyFallbackAttempted);
        }
    }
}
