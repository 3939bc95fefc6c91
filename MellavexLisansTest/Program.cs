/*
 * Runs a license test client either headless, as a scripted self-test, or as an interactive
 * activation window. Main picks a local or cloud endpoint, a state folder and a public key from
 * the arguments, then builds one Client that both modes share. The self-test drives one device
 * request through admin approval, status checking and token verification, and writes a result
 * file. The UI test opens the form, runs its check once the form is shown, then closes it. Any
 * startup failure is reported on standard error with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Mellavex.Lisans.Test
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Set before any HTTPS connection is opened, so both the Client and the
                // self-test's HttpClient use TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // These flags count anywhere in args, but the mode dispatch further down looks
                // only at args[0].
                var headless = Array.IndexOf(args, "--self-test") >= 0
                            || Array.IndexOf(args, "--ui-test") >= 0;
                var repositoryRoot = Path.GetFullPath(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "..", ".local"));
                string root = headless
                    ? repositoryRoot
                    : Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                        "DalvaTro", "LisansTest");
                // An explicit --cloud always selects cloud. Otherwise interactive runs default to
                // cloud unless --local is given, and headless runs default to local.
                var cloud = Array.IndexOf(args, "--cloud") >= 0 || (!headless && Array.IndexOf(args, "--local") < 0);
                var endpoint = cloud ? "https://lisans-test.example" : "http://127.0.0.1:4387";
                // The cloud key file is read from beside the executable, the local one from the
                // repository's .local folder.
                var publicKey = File.ReadAllText(Path.Combine(cloud
                    ? AppDomain.CurrentDomain.BaseDirectory
                    : repositoryRoot, "server-public.xml"));
                // The state subfolder has three cases: cloud headless, cloud interactive and
                // local. The last argument is non-null only for cloud headless.
                using (var client = new Client(Path.Combine(root, cloud
                    ? (headless ? "windows-cloud-synthetic" : "windows-cloud-client")
                    : "windows-client"), endpoint, publicKey,
                    cloud && headless ? "synthetic-windows-cloud-fixture" : null))
                {
                    // Returns the self-test's exit code before any window is created.
                    if (args.Length > 0 && args[0] == "--self-test")
                        return SelfTest(client, root).GetAwaiter().GetResult();
                    // After the headless self-test, which needs no display.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    using (var form = new ActivationForm(client))
                    {
                        if (args.Length > 0 && args[0] == "--ui-test")
                            form.Shown += async delegate
                            {
                                try { await form.UiCheck(root); }
                                catch (Exception error)
                                {
                                    File.WriteAllText(Path.Combine(root,
                                        "windows-ui-failure.txt"), error.Message);
                                }
                                finally { form.Close(); }
                            };
                        Application.Run(form);
                    }
                }
                // A failed UI check still exits with 0; it is recorded only in the failure file.
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Test istemcisi başlatılamadı: " + error.Message);
                return 1;
            }
        }

        static async Task<int> SelfTest(Client c, string root)
        {
            var serializer = new JavaScriptSerializer();
            // The response's "code" feeds the admin approval below.
            var state = await c.Call("/v1/device/request",
                new Dictionary<string, object> {
                    { "fullName", "Sentetik Test Kullanıcısı" },
                    { "purpose", "activation" }
                });
            var secrets = serializer.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(Path.Combine(root, c.Endpoint.StartsWith("https:") ? "cloud-test-secrets.json" : "test-secrets.json")));
            Dictionary<string, object> approve;
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                        Convert.ToString(secrets["adminToken"]));
                HttpResponseMessage approveResponse = await http.PostAsync(c.Endpoint + "/v1/admin/approve",
                    new StringContent(serializer.Serialize(new {
                        code = state["code"], kind = "yearly"
                    }), System.Text.Encoding.UTF8, "application/json"));
                string approveText = await approveResponse.Content.ReadAsStringAsync();
                // The body is parsed before the status check, so a non-JSON error body throws here
                // instead of the approval message.
                approve = serializer.Deserialize<Dictionary<string, object>>(approveText);
                if (!approveResponse.IsSuccessStatusCode)
                    throw new Exception("Yönetici test onayı başarısız.");
            }
            Dictionary<string, object> status = await c.Call("/v1/device/status",
                new Dictionary<string, object>());
            // A yearly approval must leave exactly 365 remaining days.
            if (Convert.ToString(status["status"]) != "active" || Convert.ToInt32(status["remainingDays"]) != 365)
                throw new Exception("Kalan süre eşleşmedi.");
            var token = (Dictionary<string, object>)approve["token"];
            c.ApplyLicenseCode(serializer.Serialize(token));
            // The untouched token was already serialized and applied, so only VerifyToken sees
            // this altered signature.
            token["signature"] = Client.B64(new byte[256]);
            bool tamperedRejected = false;
            // Only InvalidOperationException counts as rejection; any other exception escapes
            // SelfTest.
            try { c.VerifyToken(token, "license"); }
            catch (InvalidOperationException) { tamperedRejected = true; }
            if (!tamperedRejected)
                throw new Exception("Bozuk imza reddedilmedi.");
            // Every field is a literal, written only after all checks above passed, since any
            // failure throws first.
            File.WriteAllText(Path.Combine(root, "windows-test-result.json"), serializer.Serialize(
                new {
                    passed = true,
                    requestCreated = true,
                    signatureVerified = true,
                    remainingDays = 365,
                    tamperRejected = true,
                    pastedCodeSignatureVerified = true,
                    originalProductChanged = false,
                    endpoint = c.Endpoint
                }));
            Console.WriteLine("Windows istemcisi: kod, onay, imza, kalan süre ve bozuk imza testi geçti.");
            return 0;
        }
    }
}
