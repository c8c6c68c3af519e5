using System;
using PellaDex.Render;
using PellaDex.Data.Views;

namespace PellaDex.Ui.Widgets;

/// <summary>The player registration screen's flag display: with option value zero the
/// live flag enlarged and centred; otherwise the live flag enlarged among three small
/// neighbours on each side.</summary>
public sealed class FlagPane : Pane
{
    private readonly ByteOptionDetails _details;

    public FlagPane(ViewNode node, int left, int top, ByteOptionDetails details)
        : base(node, left, top)
    {
        _details = details;
    }

    /// <summary>The shown flag, 0-29.</summary>
    public int Flag { get; private set; }

    /// <summary>The flag catalogue's size.</summary>
    public const int Flags = 30;

    /// <summary>Sets the flag, wrapping at the ends of the catalogue.</summary>
    public void Set(int flag) => Flag = ((flag % Flags) + Flags) % Flags;

    /// <summary>Steps the flag by a delta.</summary>
    public void Step(int by) => Set(Flag + by);

    protected override void Draw(Framebuffer target)
    {
        var empire = Assets.Pictures(ImageSet.Empire);
        // The option value chooses between the single centred flag and the strip of seven.
        if (_details.Value == 0)
        {
            var enlarged = empire.Get(3000 + Flag);
            if (enlarged is not null)
            {
                target.Draw(enlarged, Left + (Width - enlarged.Width) / 2,
                            Top + (Height - enlarged.Height) / 2);
            }

            return;
        }

        int left = Left + 6;
        // Seven flags, from three before to three after the live one, each index wrapped. Flag 1
        // shows 28, 29, 0, 1, 2, 3, 4.
        for (int beside = Flag - 3; beside <= Flag + 3; beside++)
        {
            int candidate = ((beside % Flags) + Flags) % Flags;
            if (beside == Flag)
            {
                // Enlarged flags sit at 3000 + index and small ones at 1000 + index.
                var doubled = empire.Get(3000 + candidate);
                if (doubled is not null)
                {
                    target.Draw(doubled, left + 6, Top);
                }

                // The live flag takes 58 points, drawn 6 in, against 26 for each small one. The
                // strip spans 6 + 58 + 6 * 26 = 220 points from Left.
                left += 58;
            }
            else
            {
                var flag = empire.Get(1000 + candidate);
                if (flag is not null)
                {
                    target.Draw(flag, left, Top + 8);
                }

                left += 26;
            }
        }
    }
}
