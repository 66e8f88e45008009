using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Localization;

namespace Backpack.UI;

/// <summary>
/// Helpers de texto que evitam alocar a cada quadro (chamados por item por quadro).
/// </summary>
internal static class Txt
{
    static readonly Dictionary<int, string> Ints = new();

    /// <summary>
    /// Número como texto com invariant culture; o dicionário evita montar de novo a string dos números já vistos.
    /// </summary>
    public static string Int(int value)
    {
        if (Ints.TryGetValue(value, out var text))
            return text;

        // Clearing everything past 4096 entries bounds memory when many distinct numbers pass
        // through.
        if (Ints.Count > 4096)
            Ints.Clear();

        text = value.ToString(CultureInfo.InvariantCulture);
        Ints[value] = text;
        return text;
    }
}

/// <summary>
/// Guarda a última string montada à mão e só remonta quando a chave
/// ou a versão do idioma muda.
/// </summary>
internal struct CachedText
{
    private long _key;
    private int _lang;
    private string _text;

    /// <summary>Verdadeiro quando não há texto, a chave mudou ou o idioma mudou.</summary>
    public bool Needs(long key) => _text == null || key != _key || _lang != Catedral.Lang.Version;

    /// <summary>
    /// Grava o texto com a chave e a versão atual do idioma.
    /// </summary>
    public string Set(long key, string text)
    {
        _key = key;
        _lang = Catedral.Lang.Version;
        _text = text;
        return text;
    }

    public string Text => _text;

    /// <summary>Duas chaves empacotadas em um long.</summary>
    public static long Key(int a, int b) => ((long)a << 32) | (uint)b;
}
