/*
 * Writes and reads back a one-line feel verdict inside a driver's free-text notes. Sentence is the
 * single source of the wording. Merge writes its output into the notes, either replacing the first
 * line IsOurs recognises or putting a new line on top. Read finds the verdict again by
 * regenerating every possible sentence and comparing each line against them, so any change to
 * Sentence's wording changes what both methods recognise.
 */
namespace LordeRa.Core.Analysis;

/// <summary>
/// Turns the one-tap how-did-it-feel answer into the one sentence that will actually matter later.
/// </summary>
/// <remarks>
/// Two decisions here, both worth a comment because they're easy to get backwards.
///
/// <para><b>The sentence is fixed in structure.</b> The only thing a driver chooses is the word and
/// the optional segment number. We could let them write free text, but then "the same in S5" exists
/// for one driver and "S5" for another. A fixed sentence means
/// <see cref="CorrelationEngine"/> can match on <c>S(\d+)</c> and nothing else.</para>
///
/// <para><b>Merge rewrites our own line rather than appending</b>, so changing your mind doesn't
/// leave <c>"Felt better than the last run. Felt the same as the last run."</c>
/// in the notes - which one would be matched, and is the older one still current?</para>
/// </remarks>
public static partial class QuickFeel
{
    /// <summary>The sentence we write. This is what <see cref="Merge"/> replaces.</summary>
    public static string Sentence(FeltVsLast felt, int? worstSegment)
    {
        // Any value other than Better or Worse falls through to the same-as-last-run sentence.
        string word = felt switch
        {
            FeltVsLast.Better => "Felt better than the last run.",
            FeltVsLast.Worse => "Felt worse than the last run.",
            _ => "Felt the same as the last run."
        };

        // With a segment the two sentences are joined: Better with 4 gives "Felt better than the
        // last run. Worst in S4." A null segment gives the first sentence alone.
        return worstSegment is { } segment ? $"{word} Worst in S{segment}." : word;
    }

    /// <summary>
    /// Writes our sentence into the notes, replacing any sentence of ours that's already there.
    /// </summary>
    /// <remarks>
    /// The driver also writes their own notes - "got boxed in on the back straight" - and those must
    /// survive untouched, so we only ever line up against our own prefix rather than rewriting the
    /// whole field. <c>segmentCount</c> is what lets this spot an older sentence that named a
    /// different segment, so merging can't leave two instructions for tomorrow night.
    /// </remarks>
    public static string Merge(string? existingFeel, FeltVsLast felt, int? worstSegment, int segmentCount)
    {
        string sentence = Sentence(felt, worstSegment);

        // Line endings are normalised to LF before splitting, so notes saved with CRLF still split
        // into one entry per line; a null field becomes a single empty line.
        List<string> lines = (existingFeel ?? string.Empty)
            .Replace("\r\n", "\n")
            .Split('\n')
            .ToList();

        // Only the first line that IsOurs accepts is replaced; any later matches stay as they are.
        int ownLine = lines.FindIndex(line => IsOurs(line.Trim(), segmentCount));

        if (ownLine >= 0)
        {
            lines[ownLine] = sentence;
        }
        else
        {
            // Ours first, so a glance at the notes shows the verdict the layer knows about - and
            // "my own" line is still there underneath it, untouched.
            lines.Insert(0, sentence);
        }

        // Blank lines are dropped on the way out, including ones the driver left, and the
        // remaining lines are rejoined with the platform's newline; with no earlier notes the
        // result is just the sentence.
        return string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line))).Trim();
    }

    /// <summary>
    /// Reads our sentence back out of a session's notes, when a driver has already answered.
    /// </summary>
    /// <remarks>
    /// Built by reversing <see cref="Sentence"/> over every combination it can produce rather than
    /// by regex - three feelings times however many segments the circuit has. The word has to be
    /// read case-insensitively because <see cref="Merge"/> writes into notes the driver has been
    /// trusted to edit, and "felt better than the last run." in lower case is exactly the
    /// edit we'd want a human's line to survive, not one to reject.
    /// </remarks>
    public static (FeltVsLast Feel, int? WorstSegment)? Read(string? existingFeel, int segmentCount)
    {
        // Lines are checked in order and the first match wins, so an earlier verdict line shadows
        // later ones.
        foreach (string raw in (existingFeel ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            string line = raw.Trim();

            // Segment 0 stands for no segment, and 1 to segmentCount cover the numbered ones. A
            // sentence naming a segment above segmentCount is not recognised, and neither is any
            // numbered one when segmentCount is zero or less. Each line costs 3 × (segmentCount +
            // 1) sentence builds.
            for (int segment = 0; segment <= segmentCount; segment++)
            {
                int? worst = segment == 0 ? null : segment;

                foreach (FeltVsLast candidate in new[] { FeltVsLast.Better, FeltVsLast.Same, FeltVsLast.Worse })
                {
                    // Matching is whole-line after trimming and ignores case only, so any other
                    // edit to the wording stops the line being read.
                    if (string.Equals(line, Sentence(candidate, worst), StringComparison.OrdinalIgnoreCase))
                    {
                        return (candidate, worst);
                    }
                }
            }
        }

        // Null means no line in the notes matched any generated sentence.
        return null;
    }

    /// <summary>A line this class wrote, for any feeling and any segment up to the count.</summary>
    private static bool IsOurs(string line, int segmentCount) => Read(line, segmentCount) is not null;
}
