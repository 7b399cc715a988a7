using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Una traccia di voce in un duetto, con la scelta delle voci del brano che canta:
/// automatica, una delle voci, tutte o nessuna.
/// </summary>
public sealed partial class VoceDuettoViewModel : ObservableObject
{
    private readonly GestoreKaraoke _k;
    private readonly TracciaProgetto _t;
    private bool _inLettura;

    public VoceDuettoViewModel(GestoreKaraoke k, TracciaProgetto t)
    {
        _k = k;
        _t = t;
        Colore = new SolidColorBrush(Color.TryParse(t.Colore, out var c) ? c : Colors.Gray);
        var brano = k.Brano;
        var numero = brano is null ? 0 : Math.Min(brano.NumeroVoci, 8);
        // Senza una scelta le voci della traccia sono quelle automatiche; con una scelta si
        // ricavano dal nome della traccia, come fa Duetto per i progetti vecchi.
        var auto = t.VociTesto is null ? k.VociDi(t) : Duetto.Automatiche(Math.Max(0, k.Voci.ToList().IndexOf(t)), t.Nome, brano);
        var opzioni = new List<SceltaValore> { new(null, L.T("Automatica ({0})", NomiDelle(auto, brano, numero))) };
        for (int v = 1; v <= numero; v++)
            opzioni.Add(new(1 << (v - 1), Duetto.Nome(brano!, v)));
        opzioni.Add(new(Duetto.Tutte, L.T("Tutte le righe")));
        opzioni.Add(new(0, L.T("Nessuna riga")));
        Opzioni = opzioni;
        _inLettura = true;
        Selezione = opzioni.FirstOrDefault(o => o.Valore == t.VociTesto);
        _inLettura = false;
    }

    public IBrush Colore { get; }
    public string Nome => _t.Nome;

    /// <summary>Quali voci del brano canta questa traccia.</summary>
    public IReadOnlyList<SceltaValore> Opzioni { get; }

    [ObservableProperty]
    private SceltaValore? _selezione;

    partial void OnSelezioneChanged(SceltaValore? value)
    {
        if (!_inLettura && value is not null)
            _k.ImpostaVoci(_t, value.Valore);
    }

    /// <summary>I nomi delle voci di una maschera, uniti.</summary>
    private static string NomiDelle(int voci, BranoKaraoke? brano, int numero)
    {
        if (voci == Duetto.Tutte || brano is null) return L.T("Tutte le righe");
        return string.Join(" + ", Enumerable.Range(1, numero).Where(v => (voci & (1 << (v - 1))) != 0).Select(v => Duetto.Nome(brano, v)));
    }
}
