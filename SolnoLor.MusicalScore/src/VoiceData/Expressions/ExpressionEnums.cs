namespace SolnoLor.MusicalScore.VoiceData.Expressions
{
    /// <summary>
    /// Italian tempo words of an instantaneous tempo expression.
    /// </summary>
    public enum InstTempoEnum
    {
        none,
        larghissimo,
        grave,
        lento,
        largo,
        larghetto,
        adagio,
        adagietto,
        andanteModerato,
        andante,
        andantino,
        moderato,
        allegretto,
        allegroModerato,
        allegro,
        vivace,
        vivacissimo,
        allegrissimo,
        presto,
        prestissimo,
        piulento,
        pocolento
    }

    /// <summary>
    /// Words that change the tempo relative to the current one.
    /// </summary>
    public enum ChangeTempoEnum
    {
        none,
        atempo,
        doppioMovimento,
        tempoprimo,
        accelerando,
        calando
    }

    /// <summary>
    /// How a tempo expression gives its tempo.
    /// </summary>
    public enum TempoEnum
    {
        none,
        metronomeMark,
        inst,
        change
    }

    /// <summary>
    /// Dynamic markings, written as in MusicXML's dynamics element.
    /// </summary>
    public enum DynamicEnum
    {
        pppppp,
        ppppp,
        pppp,
        ppp,
        pp,
        p,
        mp,
        mf,
        f,
        ff,
        fff,
        ffff,
        fffff,
        ffffff,
        sf,
        sfp,
        sfpp,
        fp,
        rf,
        rfz,
        sfz,
        sffz,
        fz
    }

    /// <summary>
    /// Mood (character) words of a mood expression.
    /// </summary>
    public enum MoodEnum
    {
        Affettuoso,
        Agitato,
        Animato,
        Appassionato,
        Brillante,
        Cantabile,
        Dolce,
        Energico,
        Eroico,
        Espressivo,
        Furioso,
        Giocoso,
        Gioioso,
        Grandioso,
        Grazioso,
        Lacrimoso,
        Leggiero,
        Maestoso,
        Malinconico,
        Marcato,
        Marziale,
        Mesto,
        Morendo,
        Nobilmente,
        Patetico,
        Pesante,
        Saltando,
        Sautillé,
        Scherzando,
        Sostenuto,
        Spiccato,
        Tenerezza,
        Tranquillamente,
        Trionfante
    }
}
