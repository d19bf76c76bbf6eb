/*
 * Maps integer ids to fixed English text fragments, many of them partial phrases such as
 * separators and prefixes that are meant to be joined with other text.
 */
using System.Collections.Generic;

public static class StringLookup
{
    /// <summary>
    /// Some texts appear under more than one id, such as "EDSR" and "...". Each key must stay
    /// unique, because in this index-initializer form a repeated key silently overwrites the
    /// earlier entry.
    /// </summary>
    private static readonly Dictionary<int, string> Table = new Dictionary<int, string>
    {
        [727497353] = "Cancelled.",
        [727497370] = ", ",
        [727497398] = "Error: ",
        [727497416] = "Pending",
        [727497436] = "Error",
        [727497780] = "Model error: ",
        [727497812] = "Upscaling...",
        [727497832] = "Failed",
        [727497848] = "Done",
        [727497884] = "Loaded ",
        [727497895] = "Model failed to load.",
        [727497903] = ".",
        [727497994] = "Bicubic",
        [727498008] = "Model not loaded",
        [727498025] = "DNN",
        [727498053] = "Upscaling with ",
        [727498071] = "EDSR",
        [727498139] = "Add images first.",
        [727498144] = "No model loaded. Upscale by bicubic interpolation instead?",
        [727498162] = "No files",
        [727498277] = " - ",
        [727498288] = "Trial",
        [727498309] = "The trial has expired.",
        [727498332] = " days left",
        [727498452] = " - Registered",
        [727498470] = " days left in your trial.",
        [727498495] = "You have ",
        [727498517] = "Model ",
        [727498525] = "2",
        [727498542] = "Model file not found.",
        [727498544] = "...",
        [727498561] = "Loading ",
        [727498599] = "...",
        [727498600] = " x",
        [727498703] = " - Trial expired",
        [727498715] = "Trial expired",
        [727498725] = "x",
        [727498736] = "EDSR",
    };

    /// <summary>
    /// Uses the dictionary indexer, so an id missing from the table throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    public static string Get(int id) => Table[id];
}
