/*
 * Produces room passwords by drawing two entries from a fixed word list, capitalizing each, and
 * appending a zero-padded number below 100. The public length constants are the bounds that list
 * and format allow, and Words is visible to the rest of the assembly.
 */
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;

namespace Peldedex.Core.Packages;

/// <summary>
/// Creates platform-neutral temporary room credentials suitable for native game clients
/// (two memorable words plus two decimal digits) using CSPRNG word and digit selection.
/// </summary>
public static class TemporaryGamePassword
{
    /// <summary>
    /// The shortest output is two three-letter words plus two digits, for example "OakFox05" at 8
    /// characters; the longest is two five-letter words plus two digits, at 12. These hold only
    /// while every word stays three to five letters.
    /// </summary>
    public const int MinimumLength = 8;
    public const int MaximumLength = 12;

    public static string Create()
    {
        // Each call makes three independent draws: two indices into Words and one value from 0 to
        // 99, so the same word may appear twice, as in "MossMoss42".
        return Capitalize(Words[RandomNumberGenerator.GetInt32(Words.Length)]) +
            Capitalize(Words[RandomNumberGenerator.GetInt32(Words.Length)]) +
            RandomNumberGenerator.GetInt32(100).ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Needs a non-empty word, since the callback writes position zero; string.Create fills the new
    /// string in place, so no separate char array is needed.
    /// </summary>
    private static string Capitalize(string word) => string.Create(word.Length, word, static (characters, source) =>
    {
        source.AsSpan().CopyTo(characters);
        // Invariant upper-casing turns "igloo" into "Igloo" whatever culture the process runs
        // under.
        characters[0] = char.ToUpperInvariant(characters[0]);
    });

    /// <summary>
    /// All entries are lowercase words of three to five letters; new entries must stay non-empty
    /// and in that range to keep the length constants and Capitalize correct.
    /// </summary>
    internal static readonly string[] Words =
    {
        "acorn","actor","agent","alarm","album","alert","alley","amber","angle","ankle","apple","apron","arena","armor",
        "arrow","aspen","atlas","attic","award","bacon","badge","bagel","baker","banjo","barn","basil","beach","beard",
        "bell","bench","berry","bike","bird","blade","blaze","bloom","board","boat","bolt","bonus","book","boot","brass",
        "bread","brick","brook","brush","bugle","cabin","cable","cake","camel","camp","candy","canoe","cape","card","cargo",
        "cedar","chalk","charm","chess","chief","chip","cider","cliff","clock","cloud","coast","cobra","comet","coral",
        "crane","creek","crown","cube","daisy","dawn","delta","desk","dice","disk","dock","dove","drake","drum","duck","dune",
        "eagle","earth","easel","echo","elbow","elder","elm","ember","fable","finch","fawn","fern","ferry","field","flame",
        "flask","fleet","flint","flute","foam","forge","fox","frost","fruit","gale","gecko","gem","ghost","giant","glade",
        "globe","glove","goat","gold","goose","grain","grape","grove","gull","harp","hawk","hazel","heron","hill","hive",
        "honey","horn","horse","igloo","inlet","iris","iron","ivory","ivy","jade","jazz","jelly","jewel","kayak","kelp",
        "kite","kiwi","koala","lake","lamp","lark","lava","lemon","lily","lime","llama","lotus","lunar","lynx","mango",
        "maple","marsh","mason","mesa","melon","mint","moon","moose","moss","noble","north","nova","nut","oak","oasis",
        "ocean","olive","onyx","opal","orbit","otter","owl","palm","panda","paper","peach","pearl","pecan","penny","piano",
        "pine","pixel","plum","polar","pond","pony","prism","quail","quay","quest","quill","radar","raven","reef","ridge",
        "river","robin","rover","rose","ruby","sage","sail","salt","sand","scout","shell","shore","silk","slate","snow",
        "solar","spark","spice","squid","star","stone","storm","sun","swan","table","tiger","toast","topaz","torch",
        "tower","trail","tulip","tuba","umber","vine","vapor","vista","viola","wagon","wave","whale","wheat","wasp","wind",
        "wolf","wren","yacht","zebra"
    };
}
