using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SELVIMEX.Core;
using SELVIMEX.Core.Aggiornamenti;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.App.Services;

/// <summary>
/// Il controllo degli aggiornamenti: legge l'annuncio pubblico e chiede all'utente
/// se scaricare e installare. Le domande passano per IDialoghi.
/// </summary>
public sealed class Aggiornamenti
{
    private readonly IDialoghi dialoghi;

    /// <summary>
    /// Chiede conferma prima di abbandonare il lavoro in corso: se l'utente rinuncia,
    /// non si installa.
    /// </summary>
    private readonly Func<Task<bool>> confermaAbbandono;
    private readonly Action chiudi;

    public Aggiornamenti(IDialoghi dialoghi, Func<Task<bool>> confermaAbbandono, Action chiudi)
    {
        this.dialoghi = dialoghi;
        this.confermaAbbandono = confermaAbbandono;
        this.chiudi = chiudi;
    }

    public static Version Attuale => Annuncio.Normalizza(typeof(Aggiornamenti).Assembly.GetName().Version!);

    public static string TestoAttuale => Annuncio.Testo(Attuale);

    private bool _occupato;

    /// <summary>
    /// Controllo degli aggiornamenti → Sì/No → per Windows scaricare e installare,
    /// per gli altri aprire la pagina.
    /// <paramref name="aMano"/> è la voce di menu: avvisa anche quando non c'è nulla o non si è online.
    /// </summary>
    public async Task Controlla(bool aMano)
    {
        // This stops a startup check and a menu check from running at the same time. The flag is
        // cleared in the finally block below.
        if (_occupato) return;

        // Il controllo all'avvio si fa solo quando è ora.
        if (!aMano && !Annuncio.ÈOra(AppPaths.DataDir))
        {
            return;
        }

        _occupato = true;
        try
        {
            // Il controllo scarica l'annuncio: se non si riesce lo si dice all'utente
            // solo su richiesta.
            Annuncio? a = null;
            try
            {
                // A timeout after 15 s shows up as TaskCanceledException, which is caught below
                // along with network errors.
                using var http = Client(TimeSpan.FromSeconds(15));
                a = Annuncio.Leggi(await http.GetStringAsync(Annuncio.IndirizzoAnnuncio));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // No internet o rete lenta: non segnaliamo niente all'avvio.
            }

            // A missing or unreadable notice is reported only when the user asked for the check.
            if (a is null)
            {
                if (aMano)
                {
                    await dialoghi.Avvisa(L.T("Impossibile controllare gli aggiornamenti. Verifica la connessione a Internet e riprova."));
                }
                return;
            }
            // An equal version counts as up to date, so only a strictly newer one goes on.
            if (a.Versione <= Attuale)
            {
                if (aMano)
                {
                    await dialoghi.Avvisa(L.T("Hai già l’ultima versione ({0}).", TestoAttuale));
                }
                return;
            }

            var testoAnnuncio = Annuncio.Testo(a.Versione);
            if (!OperatingSystem.IsWindows())
            {
                // Resta il Sì/No, solo che invece di installare apre la pagina di download.
                if (await dialoghi.Chiedi(
                    L.T("È disponibile LanviLix {0}. Aprire la pagina per scaricarlo?", testoAnnuncio),
                    L.T("Apri la pagina")) == Risposta.Si)
                {
                    await dialoghi.ApriIndirizzo(a.Pagina);
                }
                return;
            }

            // rinuncia set to true means "stop here". The user declined the update, or declined to
            // abandon the current work. The abandon question is asked only after a yes to the
            // update.
            var rinuncia = !(await dialoghi.Chiedi(
                L.T("È disponibile LanviLix {0}. Scaricarlo e installarlo adesso? Il programma si chiuderà durante l’aggiornamento.", testoAnnuncio),
                L.T("Scarica e installa")) == Risposta.Si);
            if (!rinuncia)
            {
                rinuncia = !await confermaAbbandono();
            }
            if (rinuncia) return;
            await ScaricaEInstalla(a);
        }
        finally
        {
            _occupato = false;
        }
    }

    private async Task ScaricaEInstalla(Annuncio a)
    {
        string dest = Path.Combine(Path.GetTempPath(), "LanviLix_Setup.exe");
        try
        {
            using var http = Client(TimeSpan.FromMinutes(5));
            // The whole installer is held in memory. It gets its own 5-minute timeout, apart from
            // the short one used for the notice.
            var setup = await http.GetByteArrayAsync(a.Indirizzo);
            // The file must be on disk before the checks, because FileVersionInfo reads the
            // version from the file.
            await File.WriteAllBytesAsync(dest, setup);

            const string chiave = "<RSAKeyValue><Modulus>ve7D9lGKelGaF4FI2w2pS/tRere5zt0LS/9qpLOA5aVuc2Th1LCy9V0x1HQGUBVsGDUKjpaMlJdEhjE0PmZtpO/jq3PwcLctQaCL9hUEVc7bptk+ffJMhx0/PIBl6Rsi5xF6A+6WMHHhUgR5AenO8tmWxHiAQfkAuht+M7q/2zF1MXdZE2xd8W0LWdvjN14FRIkUr+glePYsZ1AiJiwQhczbMUA+1jywbPsNlHpkKmdehrQ4kdwiZv8ENYT7u4IWYtIQe7bWn2z5u68MW0iIl7Pmm004qxI/X4i9XlQoLMaVHMXAd12fEinrvaEQnjoNyzESFbxslrFpugvUjdDHpkL6A3vslhQjy7k0YC/DcS2Za4uY+szOVI2AHFBKKZKENZq+bEyF0K/7Aois3kjt1feuhkDO8p2BJ5VJrUq4nC4JaXbw0qi2IKMTkA4lHCzvqGYelRZejv6J9C8q24k3qh1ZEGI039xrfGDIUmpYO50xnZz0joY8xjgO6k32QgnJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            var testoNodo = FileVersionInfo.GetVersionInfo(dest).FileVersion;
            var firma = a.Firmato(setup, chiave);
            // The installer runs only if the signature verifies against the embedded public key
            // and its file version, once normalized, equals the announced version. Otherwise it is
            // deleted.
            if (!firma || testoNodo == null || Annuncio.Normalizza(Version.Parse(testoNodo)) != a.Versione)
            {
                File.Delete(dest);
                throw new InvalidDataException(L.T("il file scaricato non è autentico e non è stato eseguito."));
            }

            // The current UI language code is passed to the installer.
            Process.Start(new ProcessStartInfo(dest, "/LANG=" + L.CurrentCode) { UseShellExecute = true });

            // The app closes only after the installer has started.
            chiudi();
            return;
        }
        catch (Exception e)
        {
            // Every failure, including a failed authenticity check, ends here and is shown to the
            // user with its message.
            await dialoghi.Avvisa(L.T("Impossibile scaricare l’aggiornamento: {0}", e.Message));
        }
    }

    private static HttpClient Client(TimeSpan attesa)
    {
        // Each call builds its own client so it can have its own timeout. Caching is turned off so
        // a stale notice or installer is never used.
        var client = new HttpClient { Timeout = attesa };

        client.DefaultRequestHeaders.UserAgent.ParseAdd("LanviLix/" + TestoAttuale);
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
 { NoCache = true, NoStore = true }; // mai dalla cache HTTP
        return client;
    }
}
