using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Esportazione offline del montaggio: rilegge dal disco ogni traccia e la fa
/// passare per la stessa catena del Mixer usata in ascolto. Con la
/// normalizzazione attiva una prima passata, senza limitatore e senza
/// scrittura, misura il LUFS integrato su tutto il lavoro; la seconda scrive
/// il WAV con il guadagno che ne deriva.
/// </summary>
public static class Esportazione{
    /// <summary>
    /// Pairs the per-track noise profile, handed to the mixer, with the optional gain ramp that
    /// rides on the mounted track; a null ramp leaves the track's gain untouched.
    /// </summary>
    private sealed record Pulizia(ProfiloRumore Rumore, Inviluppo? Inviluppo);

    /// <summary>Campioni per blocco di mixaggio.</summary>
    private const int Blocco = 8192;

    /// <summary>
    /// Default output ceiling in dB for the limiter; callers pass TettoMp3 instead to leave more
    /// headroom for a lossy encoder.
    /// </summary>
    public const double TettoWav = -0.3;
    public const double TettoMp3 = -1;

    /// <summary>
    /// <paramref name="leggibile"/> dice dove si trova davvero il WAV di ciascuna traccia;
    /// senza, vale il percorso del progetto.
    /// <paramref name="analisi"/> dà l'analisi della voce per la pulizia adattiva in esportazione;
    /// <paramref name="testo"/> le fasce del testo cantato.
    /// </summary>
    /// <param name="tettoDb">Tetto d'uscita in dB.</param>
    public static RisultatoEsportazione Esporta(Progetto progetto, string destinazione, FormatoWav formato = FormatoWav.Pcm24,
        IProgress<double>? avanzamento = null, CancellationToken annulla = default,
        Func<TracciaProgetto, string>? leggibile = null,
        Func<TracciaProgetto, AnalisiVoce?>? analisi = null,
        Func<TracciaProgetto, IReadOnlyList<(double Inizio, double Fine)>>? testo = null,
        double tettoDb = TettoWav){
        // Normalized once so the clash check below and the final move compare the same absolute
        // path.
        var pieno=Path.GetFullPath(destinazione);
        // Il WAV viene riscritto in testa a fine lavoro: se il percorso coincide
        // con una traccia della registrazione, l'esportazione la corromperebbe.
        if(progetto.Tracce.Any(t=>string.Equals(Path.GetFullPath(progetto.PercorsoTraccia(t)),pieno,StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("L'esportazione non può sostituire una traccia della registrazione.");
        // Everything the passes need is computed once, so the measuring pass and the writing pass
        // mix exactly the same material.
        var (montato,tracce,pulizia,frequenza,inizio,totale,inizioSecondi)=Prepara(progetto,leggibile,analisi,testo,annulla);
        double? lufs=null;
        // Unity gain when normalization is off; Mixer.InDb then reports it as 0 dB.
        var guadagno=1f;
        // Se il progetto prescrive la normalizzazione, una passata apposita
        // misura l'integrato (EBU R128) su tutto il lavoro.
        if(progetto.NormalizzaEsportazione){
            // The measuring meter sees the mix before the limiter, so the gain derives from the
            // unlimited level.
            var misura=new Loudness(frequenza,2);
            Passa(montato,tracce,pulizia,frequenza,inizio,totale,limitatore:false,guadagno,
                (blocco,_)=>misura.Add(blocco),p=>avanzamento?.Report(p/2),annulla);
            // The measured integrated level is reported as is; the applied gain is returned in dB
            // alongside it.
            lufs=misura.Lufs();
            guadagno=Loudness.GainLinear(lufs);
        }
        // Passa prima in un file provvisorio della stessa cartella: l'esportazione può
        // richiedere molto tempo, e la destinazione non deve mai mostrarsi a
        // metà. Sostituita solo a riuscita avvenuta — in caso di annulla o di
        // errore si ripulisce.
        var temp=pieno+".tmp";
        // Counts only samples handed to the output after master latency is dropped, so it equals
        // the project extent in samples.
        long scritti=0;
        // Both sample peak and true peak are collected on the written stream, after limiter and
        // gain.
        var picchi=new TruePeak(2);
        var finale=new Loudness(frequenza,2);
        try{
            // The writer is disposed before the move so its header is finalized and the file
            // handle released.
            using(var scrittoreWav=new ScrittoreWav(temp,frequenza,2,formato)){
                scritti=Passa(montato,tracce,pulizia,frequenza,inizio,totale,limitatore:true,guadagno,
                    (blocco,_)=>{scrittoreWav.Scrivi(blocco);picchi.Aggiungi(blocco);finale.Add(blocco);},
                    p=>avanzamento?.Report(progetto.NormalizzaEsportazione ? 0.5+p/2 : p),annulla,
                    tettoDb);
            }
            // Overwrites an existing destination only once the temporary file is complete.
            File.Move(temp,pieno,true);
        }catch{
            // A failed cleanup must not hide the original error, so only file errors are swallowed
            // here.
            try{File.Delete(temp);}
            catch(IOException){}
            catch(UnauthorizedAccessException){}
            // Rethrows cancellation and mixing errors unchanged after the temporary file is
            // removed.
            throw;
        }
        // Reports completion explicitly, since the pass reports only on each one percent step.
        avanzamento?.Report(1);
        return new RisultatoEsportazione(pieno,
            scritti,frequenza,lufs,Mixer.InDb(guadagno),inizioSecondi,finale.Lufs(),
            Mixer.InDb(picchi.MassimoCampioni),
            Mixer.InDb(picchi.Massimo));
    }

    /// <summary>
    /// Spettro mediato per ottave del lavoro, passato per la stessa catena
    /// dell'esportazione ma senza il Mastering del progetto e senza scrivere nulla.
    /// </summary>
    public static SELVIMEX.Core.Effetti.SpettroOttave Spettro(Progetto progetto,
        CancellationToken annulla=default,Func<TracciaProgetto,string>? leggibile=null,
        Func<TracciaProgetto,AnalisiVoce?>? analisi=null,
        Func<TracciaProgetto,IReadOnlyList<(double Inizio,double Fine)>>? testo=null){
        // The analysis uses the same preparation as export, so the spectrum matches what would be
        // written before mastering.
        var (montato,tracce,pulizia,frequenza,inizio,totale,_)=Prepara(progetto,leggibile,analisi,testo,annulla);
        // Il Mastering previsto farebbe misurare ciò che immagina, non ciò che è.
        montato.Mastering=new Mastering();
        var spettro=new SELVIMEX.Core.Effetti.SpettroOttave(frequenza);
        // Unity gain and no limiter: the spectrum reflects the raw mix level.
        Passa(montato,tracce,pulizia,frequenza,inizio,totale,limitatore:false,1,
            (blocco,_)=>spettro.Aggiungi(blocco,2),_=>{},annulla);
        return spettro;
    }

    /// <summary>
    /// Throws when no readable track exists or the assembled extent is empty; returns a prepared
    /// copy, not the caller's project.
    /// </summary>
    private static (Progetto Montato,List<(TracciaProgetto Traccia,string Percorso)> Tracce,Pulizia?[] Pulizia,int Frequenza,long Inizio,long Totale,double InizioSecondi) Prepara(Progetto progetto,
        Func<TracciaProgetto,string>? leggibile,Func<TracciaProgetto,AnalisiVoce?>? analisi,
        Func<TracciaProgetto,IReadOnlyList<(double Inizio,double Fine)>>? testo,CancellationToken annulla){
        // Il percorso reale di ogni traccia lo dà il chiamante; senza risolutore
        // vale quello del progetto.
        var tracce=progetto.Tracce.Where(t=>t.Tipo!=TracciaProgetto.TipoCompleto).Select(t=>(Traccia:t,Percorso:leggibile!=null?leggibile(t):progetto.PercorsoTraccia(t)))
            .Where(x=>x.Percorso!=null&&File.Exists(x.Percorso)).Select(x=>(x.Traccia,Percorso:x.Percorso!)).ToList();
        // Tracks of type "completo" and files missing on disk are skipped; if none remain, nothing
        // can be exported.
        if(tracce.Count==0)throw new InvalidOperationException("Nessuna traccia da esportare.");
        int frequenza;
        // The whole export runs at the sample rate of the first readable track.
        using(var lettore=new LettoreWav(tracce[0].Percorso))frequenza=lettore.Frequenza;
        // Round-tripping through JSON gives a copy that Montaggio.Prepara can change without
        // touching the caller's project.
        var montato=Progetto.Da(progetto.InJson());
        // Le durate reali delle tracce servono al montaggio per stabilire l'estensione del lavoro.
        var durate=tracce.ToDictionary(t=>t.Traccia.File,t=>{using var l=new LettoreWav(t.Percorso);return l.Durata.TotalSeconds;},StringComparer.OrdinalIgnoreCase);
        // Tracks missing from the durations map get a zero duration.
        Montaggio.Prepara(montato,t=>durate.GetValueOrDefault(t.File));
        var (inizio,fine)=Montaggio.Estensione(montato);
        // Example: a start of 1.5 s at 48000 Hz gives sample 72000; end and start are rounded
        // separately so the length is their difference.
        var inizioCampione=(long)Math.Round(inizio*frequenza);
        var totale=(long)Math.Round(fine*frequenza)-inizioCampione;
        // An extent ending at or before its start leaves nothing to write.
        if(totale<=0)throw new InvalidOperationException("Nessuna traccia da esportare.");
        // La pulizia adattiva: guadagno per campione dal profilo del rumore e
        // dall'analisi di ogni traccia voce. Spenta o senza analisi, la traccia
        // passa invariata.
        TracciaProgetto? baseDelProgetto=analisi==null?null:progetto.Tracce.FirstOrDefault(t=>t.Tipo==TracciaProgetto.TipoBase);
        AnalisiVoce? analisiBase=null;var baseLetta=false;
        var nominale=montato.Tracce.ToDictionary(t=>t.File,StringComparer.OrdinalIgnoreCase);
        var completa=progetto.Tracce.ToDictionary(t=>t.File,StringComparer.OrdinalIgnoreCase);
        // Tracks are swapped for their copies from the prepared project so clips reflect the
        // assembly; analysis and lyrics callbacks still receive the caller's own track objects.
        tracce=tracce.Select(t=>(Traccia:nominale[t.Traccia.File],t.Percorso)).ToList();
        var pulizia=new Pulizia?[tracce.Count];
        if(analisi!=null)for(var i=0;i<tracce.Count;i++){
            annulla.ThrowIfCancellationRequested();
            var t=tracce[i].Traccia;
            var effetti=t.Effetti;
            // Requires active effects with cleanup switched on; otherwise the slot stays null and
            // the track passes unchanged.
            if(effetti is not{Attivi:true,Pulizia.Spenta:false})continue;
            var a=analisi(completa[t.File]);
            if(a==null)continue;
            // L'analisi della traccia base si legge una volta sola, alla prima traccia che la chiede.
            if(effetti.Pulizia.LivellamentoDb>0&&!baseLetta&&baseDelProgetto!=null)
            {
                analisiBase=analisi(baseDelProgetto);
                baseLetta=true;
            }
            pulizia[i]=new Pulizia(a.Rumore,Inviluppo.Calcola(a,effetti.Pulizia,analisiBase,testo?.Invoke(completa[t.File])));
        }
        return (montato,tracce,pulizia,frequenza,inizioCampione,totale,inizio);
    }

    /// <summary>
    /// Una passata del montaggio attraverso il Mixer: ogni blocco mixato va a
    /// <paramref name="uscita"/>, al netto della latenza del master.
    /// </summary>
    private static long Passa(Progetto progetto,List<(TracciaProgetto Traccia,string Percorso)> tracce,
        Pulizia?[] pulizia,int frequenza,long inizio,long totale,bool limitatore,float guadagno,
        Action<ReadOnlySpan<float>,int> uscita,Action<double> avanzamento,CancellationToken annulla,
        double tettoDb=TettoWav){
        // Every source opened so far is disposed in finally, even when construction fails partway.
        var montate=new List<TracciaMontata>();
        try{
            for(var i=0;i<tracce.Count;i++){
                var sorgente=new SorgenteTraccia(tracce[i].Percorso,frequenza);
                var t=new TracciaMontata(sorgente,tracce[i].Traccia.Clip){Inviluppo=pulizia[i]?.Inviluppo};
                montate.Add(t);
            }
            var mixer=new Mixer(frequenza,montate.Select(s=>s.Canali),Blocco)
                {Limitatore=limitatore,GuadagnoNormalizzazione=guadagno,TettoDb=tettoDb};
            // A throwaway project carrying only these tracks and master settings configures the
            // mixer, keeping channel indices aligned with the list.
            new Progetto{
                Tracce=[.. tracce.Select(t=>t.Traccia)],
                MasterDb=progetto.MasterDb,
                Riverbero=progetto.Riverbero,
                Mastering=progetto.Mastering,
                TonalitaBrano=progetto.TonalitaBrano}.ApplicaA(mixer);
            for(var i=0;i<tracce.Count;i++){
                var traccia=tracce[i].Traccia;
                mixer.ImpostaProfilo(i,pulizia[i]?.Rumore);
                // Voice effects go only to tracks of type "voce"; every other track is mixed
                // without them.
                mixer.ImpostaEffetti(i,traccia.Tipo==TracciaProgetto.TipoVoce?traccia.Effetti:null);
                var latenza=mixer.Canali[i].Latenza;
                // Each track is positioned at the extent start before the primer read, so the
                // primer consumes the first latency samples.
                montate[i].Vai(inizio);
                if(latenza>0){
                    // Pre-reads latency frames into the channel so its delayed output lines up
                    // with the other tracks from the first block.
                    var innesco=new float[latenza*montate[i].Canali];
                    montate[i].Leggi(innesco);
                    mixer.Innesca(i,innesco);
                }
            }
            var buffer=montate.Select(s=>new float[Blocco*s.Canali]).ToArray();
            var mixato=new float[Blocco*2];
            // I primi campioni in uscita dal master sono latenza: si scartano,
            // e i campioni emessi si contano dall'uscita del master.
            var latenzaUscita=mixer.LatenzaMaster;
            long riemessi=0,generati=0;
            var progresso=-1.0;
            while(riemessi<totale){
                annulla.ThrowIfCancellationRequested();
                // Generation runs latency samples past the total, so the discarded head is made up
                // at the tail; the last block is shortened.
                var n=(int)Math.Min(Blocco,totale+latenzaUscita-generati);
                for(var i=0;i<montate.Count;i++)montate[i].Leggi(buffer[i].AsSpan(0,n*montate[i].Canali));
                mixer.Mixa(buffer,n,mixato);
                // The share of this block still inside the master latency; zero once that latency
                // has been passed.
                var fuori=(int)Math.Clamp(latenzaUscita-generati,0L,n);
                generati+=n;
                // Output is stereo interleaved, hence the doubled offsets.
                if(n-fuori>0)uscita(mixato.AsSpan(fuori*2,(n-fuori)*2),n-fuori);
                riemessi+=n-fuori;
                var p=(double)riemessi/totale;
                // Progress is reported only on a gain of at least one percent.
                if(p-progresso>=0.01){progresso=p;avanzamento(p);}
            }
            return riemessi;
        }finally{
            foreach(var t in montate)t.Dispose();
        }
    }
}
