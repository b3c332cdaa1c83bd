/*
 * Builds short, readable passwords from a fixed word list: two randomly chosen words, each with
 * its first letter upper-cased, followed by a two-digit number. Word and number choices come from
 * the cryptographic random generator, and the length constants describe the range the fixed list
 * can produce.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;

namespace Peldedex.Core.Packages;

public static class TemporaryGamePassword
{
    /// <summary>
    /// Every entry is three to five letters long, so two words plus two digits give 3+3+2 = 8 up to
    /// 5+5+2 = 12 characters; a shorter or longer word would push results outside these bounds.
    /// </summary>
    public const int MinimumLength = 8;
    public const int MaximumLength = 12;

    /// <summary>
    /// Entries are non-empty lowercase letters, which Capitalize relies on; GetInt32 over
    /// Words.Length gives each entry an equal chance, so the list can grow as long as new words
    /// keep the three-to-five letter length.
    /// </summary>
    internal static readonly string[] Words =
    [
        "acorn", "actor", "agent", "alarm", "album", "alert", "alley", "amber",
        "angle", "ankle", "apple", "apron", "arena", "armor", "arrow", "aspen",
        "atlas", "attic", "award", "bacon", "badge", "bagel", "baker", "banjo",
        "barn", "basil", "beach", "beard", "bell", "bench", "berry", "bike",
        "bird", "blade", "blaze", "bloom", "board", "boat", "bolt", "bonus",
        "book", "boot", "brass", "bread", "brick", "brook", "brush", "bugle",
        "cabin", "cable", "cake", "camel", "camp", "candy", "canoe", "cape",
        "card", "cargo", "cedar", "chalk", "charm", "chess", "chief", "chip",
        "cider", "cliff", "clock", "cloud", "coast", "cobra", "comet", "coral",
        "crane", "creek", "crown", "cube", "daisy", "dawn", "delta", "desk",
        "dice", "disk", "dock", "dove", "drake", "drum", "duck", "dune",
        "eagle", "earth", "easel", "echo", "elbow", "elder", "elm", "ember",
        "fable", "finch", "fawn", "fern", "ferry", "field", "flame", "flask",
        "fleet", "flint", "flute", "foam", "forge", "fox", "frost", "fruit",
        "gale", "gecko", "gem", "ghost", "giant", "glade", "globe", "glove",
        "goat", "gold", "goose", "grain", "grape", "grove", "gull", "harp",
        "hawk", "hazel", "heron", "hill", "hive", "honey", "horn", "horse",
        "igloo", "inlet", "iris", "iron", "ivory", "ivy", "jade", "jazz",
        "jelly", "jewel", "kayak", "kelp", "kite", "kiwi", "koala", "lake",
        "lamp", "lark", "lava", "lemon", "lily", "lime", "llama", "lotus",
        "lunar", "lynx", "mango", "maple", "marsh", "mason", "mesa", "melon",
        "mint", "moon", "moose", "moss", "noble", "north", "nova", "nut",
        "oak", "oasis", "ocean", "olive", "onyx", "opal", "orbit", "otter",
        "owl", "palm", "panda", "paper", "peach", "pearl", "pecan", "penny",
        "piano", "pine", "pixel", "plum", "polar", "pond", "pony", "prism",
        "quail", "quay", "quest", "quill", "radar", "raven", "reef", "ridge",
        "river", "robin", "rover", "rose", "ruby", "sage", "sail", "salt",
        "sand", "scout", "shell", "shore", "silk", "slate", "snow", "solar",
        "spark", "spice", "squid", "star", "stone", "storm", "sun", "swan",
        "table", "tiger", "toast", "topaz", "torch", "tower", "trail", "tulip",
        "tuba", "umber", "vine", "vapor", "vista", "viola", "wagon", "wave",
        "whale", "wheat", "wasp", "wind", "wolf", "wren", "yacht", "zebra"
    ];

    /// <summary>
    /// GetInt32(100) yields 0 to 99 and "D2" pads to two digits, so picks "otter", "ivy" and 7 give
    /// "OtterIvy07", ten characters. Invariant culture keeps the number formatting independent of
    /// the current culture.
    /// </summary>
    public static string Create()
    {
        return
            Capitalize(Words[RandomNumberGenerator.GetInt32(Words.Length)])
            + Capitalize(Words[RandomNumberGenerator.GetInt32(Words.Length)])
            + RandomNumberGenerator.GetInt32(100).ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies the word into a new string of the same length and upper-cases its first character; an
    /// empty word would throw when position zero is written. ToUpperInvariant ignores culture
    /// rules, so "iris" becomes "Iris" even under a Turkish culture.
    /// </summary>
    private static string Capitalize(string word)
    {
        return string.Create(word.Length, word, static (characters, source) =>
        {
            source.AsSpan().CopyTo(characters);
            characters[0] = char.ToUpperInvariant(characters[0]);
        });
    }
}
