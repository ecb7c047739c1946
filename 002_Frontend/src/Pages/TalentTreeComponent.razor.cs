/*
 * Renders the talents the addon reports as one bordered card holding a table per talent tab, with
 * a row per tier and a cell per column. BuildRenderTree sizes the grid from the largest tab, tier
 * and column numbers found in talentReader.Talents. BuildTalentCell then fills each grid position
 * by searching those same talents again. A talent that maps to a spell id becomes a link with an
 * optional icon, otherwise only its name is shown, and DisplayName prefixes the rank count.
 */
#nullable disable

using Core;
using Core.Talents;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Serilog;
using SharedLib;
using System.Linq;

namespace Frontend.Pages
{
    public class TalentTreeComponent : ComponentBase
    {
        [Inject] Core.Database.IconDB iconDB { get; set; }
        [Inject] Core.TalentReader talentReader { get; set; }
        [Inject] WApi api { get; set; }
        [Inject] Core.IAddonReader addonReader { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mt-1");
            builder.AddMarkupContent(2, "<div class=\"card-header\">Talents</div>");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card-body");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row p-0 m-0");

            int maxTier = 0;
            int maxColumn = 0;
            int maxTab = 0;
            // With no talents all three maxima stay 0, so the loops below emit nothing and only
            // the empty card shell is rendered.
            if (talentReader.Talents.Count > 0)
            {
                maxTier = talentReader.Talents.Max(t => t.Value.TierNum);
                maxColumn = talentReader.Talents.Max(t => t.Value.ColumnNum);
                maxTab = talentReader.Talents.Max(t => t.Value.TabNum);
            }

            // The reader's numbers are 1-based, so the loops run from 1 through each maximum
            // inclusive; e.g. maxTab 3, maxTier 7 and maxColumn 4 give three tables of 7 rows by 4
            // cells. Every position gets a cell, filled or empty, so columns line up across rows.
            for (int tab = 1; tab <= maxTab; tab++)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "col");
                builder.OpenElement(9, "table");
                builder.AddAttribute(10, "class", "table");
                builder.OpenElement(11, "tbody");

                for (int tier = 1; tier <= maxTier; tier++)
                {
                    builder.OpenElement(12, "tr");
                    for (int col = 1; col <= maxColumn; col++)
                        BuildTalentCell(builder, tab, tier, col);
                    builder.CloseElement();
                }

                // Closes tbody, table and the col div, in the reverse of the order they were
                // opened.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void BuildTalentCell(RenderTreeBuilder builder, int tab, int tier, int col)
        {
            // Each cell does a linear search over all talents; a position with no talent yields
            // the default pair, whose Key is 0.
            var talent = talentReader.Talents.FirstOrDefault(x =>
                x.Value.TabNum == tab && x.Value.TierNum == tier && x.Value.ColumnNum == col);

            if (talent.Key == 0)
            {
                builder.AddMarkupContent(13, "<td></td>");
                return;
            }

            builder.OpenElement(14, "td");
            builder.AddAttribute(15, "class", "align-middle");

            // Spells maps the talent key to a spell id. Only talents found there get a link, whose
            // href is api.SpellId followed by the id and whose data attribute carries the same id.
            if (talentReader.Spells.TryGetValue(talent.Key, out int spellId))
            {
                string iconUrl = iconDB.GetIconUrlForSpell(spellId, 18);

                builder.OpenElement(16, "a");
                builder.AddAttribute(17, "href", $"{api.SpellId}{spellId}");
                builder.AddAttribute(18, "target", "_blank");
                builder.AddAttribute(19, "data-wowhead", "spell=" + spellId.ToString());
                builder.AddAttribute(20, "class", "small");
                builder.AddAttribute(21, "style", "text-decoration:none");
                // An empty icon URL leaves the link as text only.
                if (!string.IsNullOrEmpty(iconUrl))
                {
                    builder.OpenElement(22, "img");
                    builder.AddAttribute(23, "src", iconUrl);
                    builder.AddAttribute(24, "alt");
                    builder.AddAttribute(25, "class", "me-1");
                    builder.AddAttribute(26, "style", "width:18px;height:18px;vertical-align:middle;");
                    builder.CloseElement();
                }
                builder.AddContent(27, DisplayName(talent.Value));
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(28, DisplayName(talent.Value));
            }

            builder.CloseElement();
        }

        private string DisplayName(Talent t)
        {
            // Prefix with rank count for multi-rank talents (e.g. "2x Mortal Strike")
            if (t.CurrentRank > 1)
                return $"{t.CurrentRank}x {t.Name}";
            // Ranks 0 and 1 both fall through to the bare name.
            return t.Name;
        }
    }
}
