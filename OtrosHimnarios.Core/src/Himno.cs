/*
 * Holds one hymn read from a .himnos archive and derives its display and media names. Number,
 * Index and FullNumero all derive from the text NumeroHimno. Stanza text comes out one at a time
 * for slides, or joined for printing and sharing. Clone gives an independent copy of the stanza
 * list.
 */
using System.Collections.Generic;
using System.Text;

namespace OtrosHimnarios.Core;

/// <summary>One hymn, read from inside the .himnos archive.</summary>
public sealed class Himno
{
    public string TituloHimno { get; set; } = "NA";
    public string NumeroHimno { get; set; } = "NA";
    public int Slides { get; set; }
    public string Notes { get; set; } = "";
    public string NombreAudio { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Nuevo { get; set; } = "";
    public List<string> Estrofas { get; set; } = new();

    /// <summary>
    /// Text that is not a number, including the "NA" default, gives 0, so Index becomes -1 and
    /// FullNumero "000"; "7" gives Index 6 and FullNumero "007".
    /// </summary>
    public int Number => int.TryParse(NumeroHimno, out var n) ? n : 0;

    public string Titulo => NumeroHimno + " | " + TituloHimno;

    public int Index => Number - 1;

    public string FullNumero => Number.ToString("000");

    /// <summary>
    /// Without an audio name, the media is looked up by the padded number, such as "012".
    /// </summary>
    public string MediaName => NombreAudio.Length > 0 ? NombreAudio : FullNumero;

    /// <summary>
    /// It is split again on each access; "a~~b" gives two pages and empty notes give none.
    /// </summary>
    public IReadOnlyList<string> NotesPages => Notes.Split('~', System.StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Returns a stanza, or the title for index &lt; 0.</summary>
    public string GetEstrofa(int idx)
    {
        // With no stanzas every index gives "", even -1; an index past the end also gives "".
        if (Estrofas.Count > 0 && idx < Estrofas.Count)
            return idx >= 0 ? Estrofas[idx] : Titulo;
        return "";
    }


    /// <summary>Title then stanzas, for print documents.</summary>
    public string FullVerticalHymn
    {
        get
        {
            var sb = new StringBuilder();
            // Each block, the last one too, ends with a blank line.
            sb.Append(Titulo).Append("\n\n");
            foreach (var stanza in Estrofas) sb.Append(stanza).Append("\n\n");
            return sb.ToString();
        }
    }

    /// <summary>Stanzas without the title, for clipboard/sharing.</summary>
    public string VerticalContent
    {
        get
        {
            var sb = new StringBuilder();
            foreach (var stanza in Estrofas) sb.Append(stanza).Append("\n\n");
            return sb.ToString();
        }
    }

    /// <summary>
    /// The stanza list is copied, so editing the clone's stanzas leaves this hymn unchanged.
    /// </summary>
    public Himno Clone() => new()
    {
        TituloHimno = TituloHimno,
        NumeroHimno = NumeroHimno,
        Slides = Slides,
        Notes = Notes,
        NombreAudio = NombreAudio,
        Categoria = Categoria,
        Nuevo = Nuevo,
        Estrofas = new List<string>(Estrofas),
    };

    public override string ToString() => Titulo;
}
