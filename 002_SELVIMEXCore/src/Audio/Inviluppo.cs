using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// La rampa della pulizia adattiva: un guadagno per passo d'analisi della
/// voce, interpolato linearmente fra i punti.
/// </summary>
public sealed class Inviluppo(float[] guadagni,double passo=AnalisiVoce.Passo){
    /// <summary>Anticipo della rampa sul canto (secondi).</summary>
    public const double AnticipoSecondi=0.06;
    /// <summary>Tenuta della rampa dopo il canto (secondi).</summary>
    public const double TenutaSecondi=0.25;

    /// <summary>Anticipo e tenuta attorno alle fasce del testo cantato (secondi).</summary>
    public const double AnticipoTesto=0.4;
    public const double TenutaTesto=0.6;

    private const double Lisciatura=0.02;
    private const float PiattezzaRespiro=0.3f;
    private const double PassoAnalisi=AnalisiVoce.Passo;

    public float[] Guadagni{get;}=guadagni;
    public double PassoSecondi{get;}=passo;

    /// <summary>Guadagno al secondo dato — lineare, interpolato tra i punti della rampa.</summary>
    public float A(double secondi){
        var a=Guadagni;
        if(a.Length==0)return 1;
        // The half-step shift centres each gain on its step: with a 0.01 s step, 0.015 s lands
        // exactly on gain 1.
        var t=secondi/PassoSecondi-0.5;
        if(t<=0)return a[0];
        var i=(int)t;
        // Beyond the last point the gain holds the final value; before the first it holds the
        // first.
        if(i>=a.Length-1)return a[a.Length-1];
        var f=(float)(t-i);
        return a[i]+(a[i+1]-a[i])*f;
    }

    /// <summary>
    /// Calcola la rampa dall'analisi della voce: attenua fuori dal canto, fuori
    /// dal testo e sui respiri, poi livella sulla base se richiesto. Senza
    /// livelli d'analisi nulla.
    /// </summary>
    public static Inviluppo? Calcola(AnalisiVoce voce,PuliziaVoce p,AnalisiVoce? @base=null,
        IReadOnlyList<(double Inizio,double Fine)>?testo=null){
        // Returns null instead of a flat ramp, so callers skip the envelope entirely.
        if(!p.UsaInviluppo||voce.Passi==0)return null;
        var livello=voce.Livello;
        var n=livello.Length;
        var livelli=voce.Livelli();
        if(livelli==null)return null;
        var (rumore,canto,tipico)=livelli.Value;
        // Il respiro: sopra il fondo, ben sotto il canto, e piatto.
        bool Respiro(int it)=>livello[it]>rumore+6&&livello[it]<canto-15&&voce.Piattezza[it]>PiattezzaRespiro;
        var canta=new bool[n];// passi cantati (non piatti)
        var nelCanto=new bool[n];//   passi vicini al canto, con anticipo e tenuta
        // Step counts assume the fixed 0.01 s analysis step: 6 steps ahead, 25 behind.
        var anticipo=(int)Math.Round(AnticipoSecondi/PassoAnalisi);
        var tenuta=(int)Math.Round(TenutaSecondi/PassoAnalisi);
        for(var it=0;it<n;it++)
        {
            // Only steps at or above the typical level open the window around singing; flat loud
            // steps widen the window without counting as sung.
            if(livello[it]<tipico)continue;
            canta[it]=voce.Piattezza[it]<=PiattezzaRespiro;
            for(var j=Math.Max(0,it-anticipo);j<=Math.Min(n-1,it+tenuta);j++)nelCanto[j]=true;
        }
        var db=new double[n];
        if(p.FuoriDalCantoDb>0)
        {
            // A further 6 steps of margin beyond the window before attenuation starts.
            var vicino=(int)Math.Round(0.06/PassoAnalisi);
            var risalita=new bool[n];
            for(var it=0;it<n;it++)if(nelCanto[it])
                for(var j=Math.Max(0,it-vicino);j<=Math.Min(n-1,it+vicino);j++)risalita[j]=true;
            for(var it=0;it<n;it++)if(!risalita[it])db[it]-=p.FuoriDalCantoDb;
        }
        if(p.FuoriDalTestoDb>0&&testo!=null)
        {
            var ritardo=(int)Math.Round(0.06/PassoAnalisi);
            var nelTesto=new bool[n];
            foreach(var f in testo)
                for(var j=Math.Max(0,(int)Math.Floor((f.Inizio-AnticipoTesto)/PassoAnalisi)-ritardo);
                    j<=Math.Min(n-1,(int)Math.Ceiling((f.Fine+TenutaTesto)/PassoAnalisi)+ritardo);j++)nelTesto[j]=true;
            for(var it=0;it<n;it++)if(!nelTesto[it])db[it]-=p.FuoriDalTestoDb;
        }
        // I respiri lunghi fra 0.1 e 1 s vengono attenuati per intero.
        if(p.RespiriDb>0)
        {
            var minimo=(int)Math.Round(0.1/PassoAnalisi);
            var massimo=(int)Math.Round(1.0/PassoAnalisi);
            var it=0;
            while(it<n)
            {
                if(!Respiro(it)){it++;continue;}
                var fine=it;
                while(fine<n&&Respiro(fine))fine++;
                // Runs shorter than 10 or longer than 100 steps are left untouched, so sustained
                // flat noise is not taken for breathing.
                if(fine-it>=minimo&&fine-it<=massimo)
                    for(var j=it;j<fine;j++)db[j]-=p.RespiriDb;
                it=fine;
            }
        }
        if(p.LivellamentoDb>0)Livella(voce,@base,canta,db,p.LivellamentoDb);
        // Smoothing after every attenuation sums the stacked dB so the ramp has no hard steps.
        Liscia(db,Lisciatura);
        var guadagni=new float[n];
        // Converts dB to linear: -6 dB gives about 0.5.
        for(var it=0;it<n;it++)guadagni[it]=(float)Math.Pow(10,db[it]/20);
        return new Inviluppo(guadagni,PassoAnalisi);
    }

    /// <summary>
    /// Il livellamento: porta la voce cantata verso il suo livello mediano,
    /// seguendo in parte l'andamento della base se disponibile, entro
    /// ±<paramref name="range"/> dB.
    /// </summary>
    private static void Livella(AnalisiVoce voce,AnalisiVoce? @base,bool[] canta,double[] db,double range){
        var n=voce.Passi;
        // 25 steps each side, about half a second, averaged in power over sung steps only.
        var breve=MediaEnergia(voce.Livello,25,canta);
        var ordinati=Enumerable.Range(0,n).Where(i=>canta[i]&&!double.IsNaN(breve[i])).Select(i=>breve[i]).Order().ToArray();
        // Fewer than ten usable sung steps give no reliable median, so levelling is skipped.
        if(ordinati.Length<10)return;
        var mediana=ordinati[ordinati.Length/2];
        double[]? mediaBase=null;var medianaBase=0.0;
        if(@base!=null&&@base.Passi>0)
        {
            var livelloBase=new float[n];
            // Base steps past its length are padded at -120 dB, which the -90 filter below
            // excludes.
            for(var i=0;i<n;i++)livelloBase[i]=i<@base.Passi?@base.Livello[i]:-120f;
            double[]? d=MediaEnergia(livelloBase,50,null);
            var ordinatiBase=d.Where(v=>!double.IsNaN(v)&&v>-90).Order().ToArray();
            // With ten or fewer usable base values the base is ignored and only the voice median
            // is the target.
            if(ordinatiBase.Length>10)medianaBase=ordinatiBase[ordinatiBase.Length/2];else d=null;
            mediaBase=d;
        }
        var fuori=0.0;
        var correzione=new double[n];
        for(var i=0;i<n;i++){
            if(canta[i]&&!double.IsNaN(breve[i])){
                var target=mediana;
                if(mediaBase!=null&&!double.IsNaN(mediaBase[i])&&mediaBase[i]>-90)
                    target+=0.5*(mediaBase[i]-medianaBase);
                // The last correction is held across unsung gaps; there it may only cut, never
                // boost, so breaths and noise are not raised.
                fuori=Math.Clamp(target-breve[i],-range,range);
            }
            correzione[i]=canta[i]?fuori:Math.Min(fuori,0);
        }
        Liscia(correzione,0.15);
        for(var i=0;i<n;i++)db[i]+=correzione[i];
    }

    /// <summary>
    /// Media mobile centrata dell'energia (dB) sui soli passi indicati da <paramref name="dove"/>.
    /// </summary>
    private static double[] MediaEnergia(float[] livello,int finestra,bool[]? dove){
        var n=livello.Length;
        var somma=new double[n+1];
        var conta=new int[n+1];
        for(var i=0;i<n;i++){
            var usa=dove==null||dove[i];
            // Averages power, not dB, so loud steps weigh as they sound.
            somma[i+1]=somma[i]+(usa?Math.Pow(10,livello[i]/10f):0);
            conta[i+1]=conta[i]+(usa?1:0);
        }
        var x=new double[n];
        for(var i=0;i<n;i++){
            var a=Math.Max(0,i-finestra);
            var b=Math.Min(n,i+finestra+1);
            var c=conta[b]-conta[a];
            // NaN marks windows with no selected step; the floor of 1e-12 caps the result at -120
            // dB.
            x[i]=c==0?double.NaN:10*Math.Log10(Math.Max(1e-12,(somma[b]-somma[a])/c));
        }
        return x;
    }

    /// <summary>
    /// Lisciatura a singolo polo, in avanti e all'indietro.
    /// </summary>
    private static void Liscia(double[] x,double costanteSecondi){
        // The coefficient assumes 100 points per second; forward then backward passes cancel the
        // phase lag.
        var a=Math.Exp(-PassoAnalisi/costanteSecondi);
        for(var i=1;i<x.Length;i++)x[i]=a*x[i-1]+(1-a)*x[i];
        for(var i=x.Length-2;i>=0;i--)x[i]=a*x[i+1]+(1-a)*x[i];
    }

    /// <summary>
    /// Expects a sorted, non-empty array; q of 0.5 on 11 values picks index 5.
    /// </summary>
    internal static float Percentile(float[] ordinati,double q)=>
        ordinati[Math.Clamp((int)(q*(ordinati.Length-1)),0,ordinati.Length-1)];
}
