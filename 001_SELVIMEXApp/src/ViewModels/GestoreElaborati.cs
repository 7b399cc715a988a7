using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Fabbrica e tiene a portata di mano i file che le tracce di un progetto suonano e analizzano: la voce
/// composta dalle righe scelte tra le prove, la voce con l'intonazione corretta, e la base ricavata dal
/// brano originale. I file restano in cache, col nome che viene da quello che li ha prodotti.
/// </summary>
public sealed class GestoreElaborati
{
    private string cartella;
    private ArchivioAudio audio;
    private ArchivioAnalisi analisi;
    private ArchivioIntonazione intonazione;
    private GestoreKaraoke karaoke;
    private Action<string?> modificato;

    private readonly Dictionary<TracciaProgetto, Stato> _stati = new();
    private readonly Dictionary<string, Task<FonteProva?>> _fonti = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(TracciaProgetto, int, int), VotoRiga?> _voti = new();
    private readonly Dictionary<(string, double), VoceDaValutare?> _voci = new();

    // Il brano visto dalla registrazione di ogni prova.
    private readonly Dictionary<string, BranoNelTempo?> _neltempo = new(StringComparer.OrdinalIgnoreCase);
    private string _firmaVoti = "";
    private int _fontiArrivate;
    private const int RegistrazioniDaGuardare = 300;

    private Progetto? _progetto;
    private CartellaRegistrazione? _registrazione;
    private Func<TracciaProgetto, string?> _originale = _ => null;
    private CancellationTokenSource? _annulla;
    private Task<IReadOnlyList<string>>? _cercaSuggerite;

    public GestoreElaborati(string cartella, ArchivioAudio audio, ArchivioAnalisi analisi,
        ArchivioIntonazione intonazione, GestoreKaraoke karaoke, Action<string?> modificato)
    {
        this.cartella = cartella;
        this.audio = audio;
        this.analisi = analisi;
        this.intonazione = intonazione;
        this.karaoke = karaoke;
        this.modificato = modificato;
        Pronto = true;
    }

    public event Action? Cambiati;

    public event Action<TracciaProgetto>? AnalizzabileCambiato;
    public event Action<TracciaProgetto>? SuonabileCambiato;

    public event Action<string>? Avviso;
    public Progetto? Progetto => _progetto;
    public IReadOnlyList<string> Suggerite { get; private set; } = Array.Empty<string>();

    public void Carica(Progetto progetto, CartellaRegistrazione registrazione, Func<TracciaProgetto, string?> originale,
        string? cartellaPlayer)
    {
        Scarica();
        _progetto = progetto;
        _registrazione = registrazione;
        _originale = originale;
        _annulla = new CancellationTokenSource();
        foreach (TracciaProgetto t in progetto.Tracce) _stati[t] = new Stato();
        string? brano = registrazione.Descrizione?.Brano?.Percorso;
        if (cartellaPlayer == null || brano == null) return;
        string proprio = Path.GetFullPath(registrazione.Percorso);
        // Suggestions are computed off the UI thread. The open recording is excluded by full path,
        // other recordings are kept only if they are of the same song, and at most 10 are kept.
        // Tick picks up the result.
        _cercaSuggerite = Task.Run<IReadOnlyList<string>>(() => RegistrazioniDelPlayer.Recenti(cartellaPlayer,
                RegistrazioniDaGuardare, r => string.Equals(Path.GetFullPath(r), proprio, StringComparison.OrdinalIgnoreCase))
            .Where(r => StessoBrano(Descrizione.Leggi(Path.Combine(r, "Registrazione.json"))?.Brano?.Percorso, brano))
            .Take(10).ToList());
    }

    public void Scarica()
    {
        _annulla?.Cancel();
        _annulla = null;
        _stati.Clear();
        _fonti.Clear();
        _voti.Clear();
        _voci.Clear();
        _neltempo.Clear();
        _firmaVoti = "";
        _fontiArrivate = 0;
        _progetto = null;
        _registrazione = null;
        _originale = _ => null;
        _cercaSuggerite = null;
        Suggerite = Array.Empty<string>();
    }

    // Due percorsi sono dello stesso brano se il nome del file è lo stesso: la cartella può cambiare,
    // il brano no.
    private static bool StessoBrano(string? a, string? b)
        => a != null && b != null
           && string.Equals(Path.GetFileName(a), Path.GetFileName(b), StringComparison.OrdinalIgnoreCase);

    private IEnumerable<TracciaProgetto> Voci => _progetto?.Tracce.Where(t => t.Tipo == "voce") ?? [];

    private Stato StatoDi(TracciaProgetto t)
        => _stati.TryGetValue(t, out Stato? s) ? s : _stati[t] = new Stato();

    // Il percorso che l'analisi legge: la versione composta dalle prove se c'è, l'originale se no.
    public string? Analizzabile(TracciaProgetto t)
        => _stati.TryGetValue(t, out Stato? s)
            ? s.Composta ?? _originale(t)
            : _originale(t);

    // Quello che il Sonoro suona: il file finale se c'è, la Analizzabile se no.
    public string? Suonabile(TracciaProgetto t)
        => _stati.TryGetValue(t, out Stato? s) ? s.Finale ?? Analizzabile(t) : Analizzabile(t);
    public bool Pronto { get; private set; }
    public bool InLavoro(TracciaProgetto t) => _stati.TryGetValue(t, out Stato? s) && s.Lavoro != null;
    public void Tick()
    {
        if (_progetto == null) return;
        bool cambiato = false, attesa = false;
        Task<IReadOnlyList<string>>? cerca = _cercaSuggerite;
        if (cerca?.IsCompleted == true)
        {
            _cercaSuggerite = null;
            Suggerite = cerca.IsCompletedSuccessfully ? cerca.Result : Array.Empty<string>();
            cambiato = true;
        }

        // Una fonte arrivata cambia tutti i voti.
        int pronte = _fonti.Values.Count(f => f.IsCompleted);
        if (pronte != _fontiArrivate)
        {
            _fontiArrivate = pronte;
            _voti.Clear();
            cambiato = true;
        }

        // Per una traccia si guarda prima la composta (le prove scelte) e poi la correzione
        // dell'intonazione, che parte dal suo percorso.
        foreach (TracciaProgetto t in Voci.ToList())
        {
            Stato s = StatoDi(t);
            cambiato |= Concludi(t, s);
            if (s.Lavoro != null) { attesa = true; continue; }

            bool inAttesa = false;
            // inAttesa here means "still waiting": the plan can't be decided until the song and
            // every source it needs are loaded.
            PianoProve? piano = PianoComposta(t, ref inAttesa);
            if (inAttesa) { attesa = true; continue; }
            // The pitch correction reads the composite's path, so a changed composite is dealt
            // with first. The loop moves on to the next track, and the correction is planned on a
            // later tick.
            if ((piano?.Chiave ?? "") != s.ChiaveComposta)
            {
                if (piano == null) { s.Composta = null; s.ChiaveComposta = ""; CompostaCambiata(t, s); cambiato = true; }
                else if (Avvia(t, s, true, piano.Chiave, piano.Rendi)) attesa = true;
                continue;
            }

            (string chiave, float[]? sp) = PianoCorrezione(t, s, ref inAttesa);
            attesa |= inAttesa;
            // While the song or the voice analysis is loading, PianoCorrezione returns the current
            // key, so the current final file is kept, not dropped.
            if (chiave == s.ChiaveFinale) continue;
            if (sp == null)
            {
                s.Finale = null; s.ChiaveFinale = "";
                SuonabileCambiato?.Invoke(t);
                cambiato = true;
                continue;
            }
            string? wav = Analizzabile(t);
            bool formanti = t.Effetti?.Intonazione.Formanti ?? true;
            if (wav != null && Avvia(t, s, false, chiave, (p, k) => Correzione.Applica(wav, p, sp, formanti, k)))
                attesa = true;
        }

        cambiato |= TickBase(ref attesa);
        // Pronto is true only when no job is running and nothing is waiting on a load, including
        // the base track.
        Pronto = !attesa && _stati.Values.All(s => s.Lavoro == null);
        if (cambiato) Cambiati?.Invoke();
    }
    private sealed record PianoProve(string Chiave, Action<string, CancellationToken> Rendi);
    private TracciaProgetto? Base => _progetto?.Tracce.FirstOrDefault(t => t.Tipo == "base");
    private MappaBrano Mappa => MappaBrano.Da(_progetto?.Brano == null ? _registrazione?.Descrizione : null);
    // Il perché la base non si possa ricavare dal brano originale, oppure null.
    public string? ImpedimentoBase => Base != null
        ? (karaoke.InCaricamento ? L.T("Lettura del brano…")
            : BaseOriginale.Impedimento(karaoke.PercorsoBrano, karaoke.Brano, Mappa, _progetto?.TonalitaBrano ?? 0))
        : L.T("La registrazione non ha la base.");
    public bool BaseDallOriginale
    {
        get => _progetto?.BaseDallOriginale ?? false;
        set
        {
            if (_progetto == null || _progetto.BaseDallOriginale == value) return;
            _progetto.BaseDallOriginale = value;
            modificato(null);
            Cambiati?.Invoke();
        }
    }
    // La base ricavata dal brano originale, quando è chiesta e si può fare.
    private bool TickBase(ref bool attesa)
    {
        TracciaProgetto? t = Base;
        if (t == null) return false;
        Stato s = StatoDi(t);
        bool cambiato = Concludi(t, s);
        if (s.Lavoro != null) { attesa = true; return cambiato; }

        string chiave = "";
        Action<string, CancellationToken>? rendi = null;
        // While the song is still loading, the base track is neither dropped nor rebuilt. This
        // avoids discarding a valid file for a moment.
        if (_progetto!.BaseDallOriginale && karaoke.InCaricamento) { attesa = true; return cambiato; }
        if (_progetto.BaseDallOriginale && ImpedimentoBase == null
            && karaoke.PercorsoBrano is string brano && File.Exists(brano)
            && _originale(t) is string registrata)
        {
            MappaBrano mappa = Mappa;
            int tonalita = _progetto.TonalitaBrano;
            // The key covers the song and recorded base contents, the transposition and every
            // segment of the map with round-trip formatting. Any change gives a new file name.
            chiave = Hash("base|" + ChiaveFile(brano) + "|" + ChiaveFile(registrata) + "|" + tonalita + "|"
                + string.Join(";", mappa.Tratti.Select(x => $"{x.Da:R},{x.A:R},{x.BranoMs:R},{x.Tempo:R}")));
            rendi = (p, k) => BaseOriginale.Rendi(audio.Leggibile(brano, k), mappa, registrata, p, tonalita, k);
        }
        if (chiave == s.ChiaveFinale) return cambiato;
        if (rendi == null)
        {
            s.Finale = null; s.ChiaveFinale = "";
            SuonabileCambiato?.Invoke(t);
            return true;
        }
        if (Avvia(t, s, false, chiave, rendi)) attesa = true;
        return cambiato;
    }

    // L'esito di un lavoro finito va nella composta o nel file finale, secondo quale era.
    private bool Concludi(TracciaProgetto t, Stato s)
    {
        Task<string>? finito = s.Lavoro;
        if (finito == null || !finito.IsCompleted) return false;
        s.Lavoro = null;
        if (!finito.IsCompletedSuccessfully)
        {
            // The failed key is remembered so that Avvia refuses it. A new key, such as a changed
            // choice, clears the block by being different.
            s.Fallita = s.ChiaveLavoro;        // non si riparte in tight loop se la voce non si può fare
            // Task.Run wraps the exception in an AggregateException, so the real cause is the
            // inner one. A cancellation from Scarica is not reported.
            if (finito.Exception?.InnerException is Exception e && e is not OperationCanceledException)
                Avviso?.Invoke(L.T("Impossibile preparare l'audio di {0}: {1}", t.Nome, e.Message));
            return true;
        }
        if (s.LavoroComposta)
        {
            s.Composta = finito.Result;
            s.ChiaveComposta = s.ChiaveLavoro;
            CompostaCambiata(t, s);
        }
        else
        {
            s.Finale = finito.Result;
            s.ChiaveFinale = s.ChiaveLavoro;
            SuonabileCambiato?.Invoke(t);
        }
        return true;
    }

    // Cambiata la composta, cambia quella da cui l'analisi legge: la correzione della versione vecchia
    // non si riusa.
    private void CompostaCambiata(TracciaProgetto t, Stato s)
    {
        // Clearing the signature forces PianoCorrezione to recompute, because the composite key is
        // part of the correction's input.
        s.FirmaCorrezione = "";
        AnalizzabileCambiato?.Invoke(t);
        if (s.Finale == null) SuonabileCambiato?.Invoke(t);
    }

    private bool Avvia(TracciaProgetto t, Stato s, bool composta, string chiave, Action<string, CancellationToken> rendi)
    {
        // A key whose last job failed is not started again, so a voice that cannot be built does
        // not restart on every tick. After Scarica there is no token, so nothing starts.
        if (chiave == s.Fallita || _annulla == null) return false;
        string percorso = Path.Combine(cartella, chiave + ".wav");
        var token = _annulla.Token;
        s.ChiaveLavoro = chiave;
        s.LavoroComposta = composta;
        // The file name is the hash of everything that produced it. An existing file with that
        // name is reused as is, and the job completes immediately.
        s.Lavoro = File.Exists(percorso)
            ? Task.FromResult(percorso)
            : Task.Run(() =>
            {
                Directory.CreateDirectory(cartella);
                rendi(percorso, token);
                return percorso;
            }, token);
        Cambiati?.Invoke();
        return true;
    }

    private static string Hash(string testo, ReadOnlySpan<byte> dati = default)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(Encoding.UTF8.GetBytes(testo));
        h.AppendData(dati);
        // 24 hex characters keep 96 bits of the SHA-256. This is enough to tell cache files apart
        // and keeps the names short.
        return Convert.ToHexString(h.GetHashAndReset())[..24];
    }

    // La chiave del contenuto di un file, con il ripiego sul percorso se il file non si legge.
    private static string ChiaveFile(string wav)
    {
        // If the file can't be read, the path stands in for the content. The key still changes
        // when the path changes, just not when the content does.
        try { return ChiaveCache.Di(wav, 24); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return wav; }
    }

    private PianoProve? PianoComposta(TracciaProgetto t, ref bool attesa)
    {
        if (t.Scelte is not { Count: > 0 } || t.Prove is not { } prove
            || _originale(t) is not string originale)
            return null;
        // Takes are placed against the song, so composing must wait until it is loaded.
        if (karaoke.InCaricamento) { attesa = true; return null; }        // il brano mette in scala le prove
        BranoNelTempo? brano = karaoke.NelTempo;
        if (brano == null) return null;

        IReadOnlyList<RigaNelTempo> righe = Righe(t);
        var pezzi = new List<PezzoProva>();
        var wav = new List<string>();
        for (int i = 0; i < righe.Count; i++)
        {
            // A choice pointing past the current list of takes, which can happen if the list
            // shrank, is skipped, so the line keeps the original voice.
            if (!t.Scelte.TryGetValue(righe[i].Numero, out int prova) || prova > prove.Count) continue;
            Task<FonteProva?>? f = FonteDi(prove[prova - 1]);
            // A source still loading blocks the whole plan. Building without it would give a
            // composite with the wrong key that would then be thrown away.
            if (f != null && !f.IsCompleted) { attesa = true; return null; }
            if (f?.Result is not { } fonte) continue;
            if (NelTempo(fonte) is not { } mia) continue;
            RigaNelTempo? sua = Prove.Corrispondente(brano, righe[i], mia);
            if (sua == null) continue;
            (double da, double a) = Prove.Tratto(righe, i);
            // Each take file appears once in wav. The pieces refer to it by index, so two lines
            // from the same take share one input.
            int fi = wav.IndexOf(fonte.Wav);
            if (fi < 0) { fi = wav.Count; wav.Add(fonte.Wav); }
            // Positions are moved into the file's own time by subtracting the track's offset.
            // Scarto combines both offsets with the matched line.
            pezzi.Add(new PezzoProva(da - t.Spostamento, a - t.Spostamento, fi, Prove.Scarto(righe[i], t.Spostamento, sua, fonte.Spostamento)));
        }
        if (pezzi.Count == 0) return null;
        // Il nome viene dall'originale, dai file delle prove e da ogni pezzo scelto.
        var firma = new StringBuilder("prove|").Append(ChiaveFile(originale));
        foreach (string f in wav) firma.Append('|').Append(ChiaveFile(f));
        foreach (PezzoProva p in pezzi) firma.Append('|').Append(p.Da.ToString("R")).Append(',').Append(p.A.ToString("R")).Append(',').Append(p.Prova).Append(',').Append(p.Scarto.ToString("R"));
        return new PianoProve(Hash(firma.ToString()), (percorso, token) => Prove.Componi(originale, wav, pezzi, percorso, token));
    }
    public IReadOnlyList<RigaNelTempo> Righe(TracciaProgetto t)
    {
        int voci = karaoke.VociDi(t);
        return karaoke.NelTempo?.Righe.Where(r => r.CantataDa(voci)).ToList() ?? [];
    }

    // Le fonti delle prove: il file leggibile, la sua analisi, la curva di intonazione e lo scarto dalla
    // base. Task<T?> perché c'è anche il file cancellato, oltre a quello non leggibile.
    private Task<FonteProva?>? FonteDi(Prova p) => Fonte(Path.Combine(p.Cartella, p.File), p.Cartella);
    private Task<FonteProva?>? Fonte(string wav, string? registrazione)
    {
        if (_annulla == null) return null;
        if (_fonti.TryGetValue(wav, out Task<FonteProva?>? v)) return v;
        CancellationToken token = _annulla.Token;
        // The task is stored before it runs, so repeated calls for the same path, ignoring case,
        // share one read.
        return _fonti[wav] = Task.Run<FonteProva?>(() =>
        {
            try
            {
                // A deleted or unreadable take gives null instead of a fault. The catch covers
                // only I/O and format errors, so other exceptions fault the task.
                if (!File.Exists(wav)) return null;
                CartellaRegistrazione? reg = registrazione == null ? null : CartellaRegistrazione.Leggi(registrazione, false);
                if (registrazione != null && reg == null) return null;
                string wavLeggibile = audio.Leggibile(wav, token);
                // Lo scarto della prova dalla sua base, solo se la misura è sicura.
                double spostamento = 0;
                TracciaTrovata? baseProva = reg?.Base;
                if (baseProva != null)
                    spostamento = Latenza.Misura(wavLeggibile, audio.Leggibile(baseProva.Percorso, token), token) is { Sicura: true } m
                        ? -m.Ritardo : 0;
                return new FonteProva(wavLeggibile, analisi.Ottieni(wavLeggibile, token), intonazione.Ottieni(wavLeggibile, token),
                    spostamento, reg?.Descrizione);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException) { return null; }
        }, token);
    }

    // La fonte di una prova solo se è già pronta; se manca, la lettura comincia.
    public FonteProva? Pronta(Prova p)
    {
        Task<FonteProva?>? f = FonteDi(p);
        return f is { IsCompletedSuccessfully: true } ? f.Result : null;
    }
    public bool InLettura(Prova p) => FonteDi(p) is { IsCompleted: false };

    // Il brano alla tonalità della prova si crea una volta per prova e per versione.
    private BranoNelTempo? NelTempo(FonteProva f)
    {
        BranoKaraoke? brano = karaoke.Brano;
        if (brano == null || _progetto == null) return null;
        // The version is part of the key, so a reloaded song gives new entries and the old ones
        // are not reused.
        string chiave = f.Wav + "|" + karaoke.Versione;
        return _neltempo.TryGetValue(chiave, out BranoNelTempo? v) ? v
            : _neltempo[chiave] = BranoNelTempo.Crea(brano, MappaBrano.Da(_progetto.Brano == null ? f.Descrizione : null),
                f.Descrizione?.Brano?.Trasposizione ?? 0, _progetto.CanaleMelodia);
    }

    // Il voto di una prova per una delle righe della voce: la fonte della voce stessa per 0, quella della
    // prova per le altre. Se la fonte non è ancora pronta, niente voto.
    public VotoRiga? Voto(TracciaProgetto t, RigaNelTempo riga, int prova)
    {
        // The signature covers the song version, the number of sources that have arrived and every
        // voice offset. When any of these changes, all cached scores are dropped before the
        // lookup.
        string firma = karaoke.Versione + "|" + _fontiArrivate + "|"
                       + string.Join(",", Voci.Select(v => v.Spostamento.ToString("R")));
        if (firma != _firmaVoti) { _firmaVoti = firma; _voti.Clear(); }
        return _voti.TryGetValue((t, riga.Numero, prova), out VotoRiga? v) ? v : _voti[(t, riga.Numero, prova)] = CalcolaVoto(t, riga, prova);
    }

    private VotoRiga? CalcolaVoto(TracciaProgetto t, RigaNelTempo riga, int prova)
    {
        BranoNelTempo? brano = karaoke.NelTempo;
        if (brano == null) return null;
        if (prova == 0)
        {
            // Prova 0 is the voice itself. Its source has no recording folder and is scored at the
            // track's own offset, not at a measured one.
            if (_originale(t) is not string orig || Fonte(orig, null) is not { IsCompletedSuccessfully: true } f
                || f.Result is not { } og) return null;
            if (Voce(og.Wav, og, t.Spostamento) is not { } v) return null;
            return Pagella.Valuta(riga, brano, v);
        }
        if (t.Prove is not { } prove || prova > prove.Count || Pronta(prove[prova - 1]) is not { } f2) return null;
        if (NelTempo(f2) is not { } mia || Prove.Corrispondente(brano, riga, mia) is not { } sua) return null;
        if (Voce(f2.Wav, f2, f2.Spostamento) is not { } v2) return null;
        // A take is scored against its own matched line in its own timing, not against the open
        // recording's line.
        return Pagella.Valuta(sua, mia, v2);
    }

    // La voce da valutare per un file e uno spostamento, se il file ha la sua analisi.
    private VoceDaValutare? Voce(string wav, FonteProva f, double spostamento)
        => _voci.TryGetValue((wav, spostamento), out VoceDaValutare? v) ? v
            : _voci[(wav, spostamento)] = f.Analisi is { } a ? new VoceDaValutare(a, f.Curva, spostamento) : null;
    public string? AggiungiProva(TracciaProgetto t, string cartellaProva)
    {
        CartellaRegistrazione? mia;
        if (_progetto == null || _registrazione is not { } r) return null;
        try { mia = CartellaRegistrazione.Leggi(cartellaProva, false); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return L.T("Impossibile aprire {0}: {1}", cartellaProva, e.Message); }
        if (mia == null) return L.T("In {0} non ci sono file audio da lavorare.", cartellaProva);
        // Paths are compared in full form and ignoring case, so the open recording can't be added
        // as a take of itself.
        if (string.Equals(Path.GetFullPath(mia.Percorso), Path.GetFullPath(r.Percorso), StringComparison.OrdinalIgnoreCase))
            return L.T("È la registrazione aperta: scegli un'altra registrazione dello stesso brano.");
        var voci = mia.Voci.ToList();
        if (voci.Count == 0) return L.T("In {0} non ci sono voci.", mia.Nome);
        // Lo stesso brano e la stessa tonalità: le righe di un altro brano non si scambiano.
        string? branoAperto = r.Descrizione?.Brano?.Percorso, sua = mia.Descrizione?.Brano?.Percorso;
        // If either song path is missing, the check passes. Only a known mismatch is refused.
        if (branoAperto != null && sua != null && !StessoBrano(branoAperto, sua))
            return L.T("{0} è la registrazione di un altro brano.", mia.Nome);
        if ((r.Descrizione?.Brano?.Trasposizione ?? 0) != (mia.Descrizione?.Brano?.Trasposizione ?? 0))
            return L.T("{0} è in un'altra tonalità: le righe non si possono scambiare.", mia.Nome);
        // Se c'è, la voce dello stesso cantante della traccia aperta; se no vale la posizione nella lista.
        int posizione = Voci.ToList().IndexOf(t);
        string? cantante = r.Descrizione?.Traccia(t.File)?.Cantante;
        // A singer name is compared trimmed and ignoring case. Without a match, the position in
        // the list is used, clamped so that a shorter list still gives a voice. For example, the
        // third voice against two takes gives the second.
        TracciaTrovata voce = voci.FirstOrDefault(v => cantante is { Length: > 0 }
            && string.Equals(mia.Descrizione?.Traccia(Path.GetFileName(v.Percorso))?.Cantante?.Trim(),
                cantante.Trim(), StringComparison.CurrentCultureIgnoreCase))
            ?? voci[Math.Clamp(posizione, 0, voci.Count - 1)];
        var prova = new Prova
        {
            Cartella = mia.Percorso,
            File = Path.GetRelativePath(mia.Percorso, voce.Percorso),
            Nome = mia.Nome + " · " + voce.Nome,
        };
        if (t.Prove?.Any(p => string.Equals(Path.Combine(p.Cartella, p.File), voce.Percorso, StringComparison.OrdinalIgnoreCase)) == true)
            return L.T("Questa prova c'è già.");
        (t.Prove ??= []).Add(prova);
        FonteDi(prova);                                  // la lettura comincia subito
        modificato(null);
        Cambiati?.Invoke();
        return null;
    }

    // Le prove di una voce hanno il loro ordine: togliere una toglie anche le scelte che la davano e
    // rinumera le altre.
    public void TogliProva(TracciaProgetto t, int prova)
    {
        if (t.Prove is not { } prove || prova < 1 || prova > prove.Count) return;
        prove.RemoveAt(prova - 1);
        if (t.Scelte is { } scelte)
            t.Scelte = scelte.Where(s => s.Value != prova).ToDictionary(s => s.Key, s => s.Value > prova ? s.Value - 1 : s.Value);
        if (prove.Count == 0) t.Prove = null;
        if (t.Scelte is { Count: 0 }) t.Scelte = null;
        _voti.Clear();
        modificato(null);
        Cambiati?.Invoke();
    }
    public void Scegli(TracciaProgetto t, RigaNelTempo riga, int prova)
    {
        // Choosing the current take, or a number outside 0 to the number of takes, does nothing
        // and marks nothing as changed.
        if (Scelta(t, riga) == prova || prova < 0 || prova > (t.Prove?.Count ?? 0)) return;
        if (prova == 0) t.Scelte?.Remove(riga.Numero);
        else (t.Scelte ??= [])[riga.Numero] = prova;
        if (t.Scelte is { Count: 0 }) t.Scelte = null;
        modificato(null);
        Cambiati?.Invoke();
    }
    public void TuttoOriginale(TracciaProgetto t)
    {
        if (t.Scelte == null) return;
        t.Scelte = null;
        modificato(null);
        Cambiati?.Invoke();
    }
    public int Scelta(TracciaProgetto t, RigaNelTempo riga)
        => t.Scelte?.GetValueOrDefault(riga.Numero) ?? 0;

    // Per ogni riga la prova col voto migliore (a parità, quella col numero più basso): restituisce
    // quante righe cambiano.
    public int ScegliMigliori(TracciaProgetto t)
    {
        int prove = t.Prove?.Count ?? 0, modificate = 0;
        var scelte = new Dictionary<int, int>();
        foreach (RigaNelTempo riga in Righe(t))
        {
            int scelta = Scelta(t, riga);
            int voto = Voto(t, riga, scelta)?.Voto ?? -1;
            // Ties go to the lower number. Prova 0 counts, so the original can win. A line whose
            // current choice has no score starts from -1.
            for (int p = 0; p <= prove; p++)
            {
                if (Voto(t, riga, p)?.Voto is not { } v) continue;
                if (v > voto || (v == voto && p < scelta)) { scelta = p; voto = v; }
            }
            if (scelta != Scelta(t, riga)) modificate++;
            if (scelta > 0) scelte[riga.Numero] = scelta;
        }
        if (modificate == 0) return 0;
        t.Scelte = scelte.Count > 0 ? scelte : null;
        modificato(null);
        Cambiati?.Invoke();
        return modificate;
    }

    // La correzione dell'intonazione: la chiave del file corretto e gli spostamenti da applicare, o
    // nessuno spostamento se la correzione non c'è.
    private (string Chiave, float[]? Sp) PianoCorrezione(TracciaProgetto t, Stato s, ref bool attesa)
    {
        EffettiTraccia? e = t.Effetti;
        if (e == null || !e.Attivi || !e.Intonazione.Accesa) return ("", null);
        if (karaoke.InCaricamento || karaoke.InAnalisi(t)) { attesa = true; return (s.ChiaveFinale, null); }
        CurvaIntonazione? curva = karaoke.Curva(t);
        if (curva == null) return ("", null);
        string firma = $"{karaoke.Versione}|{t.Spostamento:R}|{e.Intonazione.Forza:R}|{e.Intonazione.VelocitaMs:R}|{e.Intonazione.Formanti}|{s.ChiaveComposta}";
        // The curve is compared by reference. A new analysis object restarts the calculation even
        // when its values are the same.
        if (firma != s.FirmaCorrezione || !ReferenceEquals(curva, s.CurvaUsata))
        {
            s.FirmaCorrezione = firma;
            s.CurvaUsata = curva;
            s.Spostamenti = Correzione.Spostamenti(curva, karaoke.NelTempo?.Note ?? [], t.Spostamento, e.Intonazione);
            // Le formanti cambiano il file: entrano nella chiave.
            string fonte = s.ChiaveComposta.Length > 0 ? s.ChiaveComposta : _originale(t) is string o ? ChiaveFile(o) : "";
            s.ChiaveCorrezione = Hash("intonazione|" + (e.Intonazione.Formanti ? "formanti|" : "") + fonte,
                MemoryMarshal.AsBytes(s.Spostamenti.AsSpan()));
        }
        return (s.ChiaveCorrezione, s.Spostamenti);
    }
    public string StatoIntonazione(TracciaProgetto t)
    {
        if (t.Effetti is not { Intonazione.Accesa: true }) return "";
        if (InLavoro(t)) return L.T("Preparazione della voce corretta…");
        if (karaoke.Curva(t) == null) return karaoke.InAnalisi(t)
            ? L.T("Analisi della voce in corso…")
            : L.T("La voce non si può analizzare: la correzione non c'è.");
        return karaoke.HaMelodia
            ? L.T("Verso le note della melodia del brano.")
            : L.T("Il brano non ha la melodia: verso il semitono più vicino.");
    }

    private sealed class Stato
    {
        public string? Composta;
        public string? Finale;
        public Task<string>? Lavoro;
        public bool LavoroComposta;
        public float[]? Spostamenti;
        public CurvaIntonazione? CurvaUsata;
        public string ChiaveComposta = "";
        public string ChiaveFinale = "";
        public string ChiaveLavoro = "";
        public string Fallita = "";
        public string FirmaCorrezione = "";
        public string ChiaveCorrezione = "";
    }
}
