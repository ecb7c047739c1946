using System.Globalization;

namespace Core;

/// <summary>
/// The creature filter of <see cref="RouteGenSettings.Mobs"/>, in creature scope: numbers
/// <c>Level NpcId Rank SpawnCount PlayerLevel</c>, yes/no <c>Elite Skinnable Hostile</c>, text
/// tests <c>Type:Beast Name:Wolf Faction:Monster Family:Wolf</c> (Name: matches a part of the name,
/// the others the whole value, all ignoring case; quote values with spaces), joined with
/// <c>+ - &lt; &lt;= &gt; &gt;= == != ! &amp;&amp; || ( )</c>. An empty filter takes every creature.
/// </summary>
public sealed class MobFilter
{
    /// <summary>One creature as the filter sees it; Level is the middle of its level range.</summary>
    public readonly record struct Mob(int NpcId, string Name, int Level, int Rank, int SpawnCount,
        bool Skinnable, bool Hostile, string Type, string Faction, string Family);

    private readonly string text;
    private readonly List<string> tokens = [];
    private int pos;
    private Mob mob;
    private int playerLevel;

    /// <summary>Checks the whole text once; a <see cref="FormatException"/> names what is wrong.</summary>
    public MobFilter(string? text)
    {
        this.text = text ?? "";
        Tokenize();
        if (tokens.Count > 0)
            Evaluate(default, 0);
    }

    public bool Matches(Mob mob, int playerLevel) => tokens.Count == 0 || Evaluate(mob, playerLevel) != 0;

    private double Evaluate(Mob m, int level)
    {
        mob = m;
        playerLevel = level;
        pos = 0;
        double value = Or();
        if (pos < tokens.Count) throw new FormatException($"Unexpected '{tokens[pos]}' in the mob filter");
        return value;
    }

    private void Tokenize()
    {
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            int start = i;
            if (c == '"')
            {
                int end = text.IndexOf('"', i + 1);
                if (end < 0) throw new FormatException("Unclosed quote in the mob filter");
                tokens.Add(text[start..(end + 1)]);
                i = end + 1;
            }
            else if (char.IsLetterOrDigit(c) || c == '_' || c == '.')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '.' or '\'')) i++;
                tokens.Add(text[start..i]);
            }
            else
            {
                string two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                string op = two is ">=" or "<=" or "==" or "!=" or "&&" or "||" ? two : c.ToString();
                if (!"+-<>!():".Contains(op[0]) && op.Length == 1) throw new FormatException($"Unexpected '{c}' in the mob filter");
                tokens.Add(op);
                i += op.Length;
            }
        }
    }

    private string? Peek => pos < tokens.Count ? tokens[pos] : null;
    private string Next() => pos < tokens.Count ? tokens[pos++] : throw new FormatException("The mob filter ends too early");

    private double Or()
    {
        double left = And();
        while (Peek == "||") { pos++; double right = And(); left = left != 0 || right != 0 ? 1 : 0; }
        return left;
    }

    private double And()
    {
        double left = Not();
        while (Peek == "&&") { pos++; double right = Not(); left = left != 0 && right != 0 ? 1 : 0; }
        return left;
    }

    private double Not()
    {
        if (Peek != "!") return Compare();
        pos++;
        return Not() == 0 ? 1 : 0;
    }

    private double Compare()
    {
        double left = Sum();
        if (Peek is not (">=" or "<=" or ">" or "<" or "==" or "!=")) return left;
        string op = Next();
        double right = Sum();
        bool result = op switch
        {
            ">=" => left >= right,
            "<=" => left <= right,
            ">" => left > right,
            "<" => left < right,
            "==" => left == right,
            _ => left != right,
        };
        return result ? 1 : 0;
    }

    private double Sum()
    {
        double left = Atom();
        while (Peek is "+" or "-")
            left = Next() == "+" ? left + Atom() : left - Atom();
        return left;
    }

    private double Atom()
    {
        string token = Next();
        if (token == "(")
        {
            double inner = Or();
            if (Next() != ")") throw new FormatException("Missing ')' in the mob filter");
            return inner;
        }
        if (token == "-") return -Atom();
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
        if (Peek == ":")
        {
            pos++;
            string value = Next().Trim('"');
            bool match = token.ToLowerInvariant() switch
            {
                "name" => mob.Name?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false,
                "type" => string.Equals(mob.Type, value, StringComparison.OrdinalIgnoreCase),
                "faction" => string.Equals(mob.Faction, value, StringComparison.OrdinalIgnoreCase),
                "family" => string.Equals(mob.Family, value, StringComparison.OrdinalIgnoreCase),
                _ => throw new FormatException($"Unknown key '{token}:' in the mob filter"),
            };
            return match ? 1 : 0;
        }
        return token.ToLowerInvariant() switch
        {
            "level" => mob.Level,
            "playerlevel" => playerLevel,
            "npcid" => mob.NpcId,
            "rank" => mob.Rank,
            "spawncount" => mob.SpawnCount,
            "elite" => mob.Rank > 0 ? 1 : 0,
            "skinnable" => mob.Skinnable ? 1 : 0,
            "hostile" => mob.Hostile ? 1 : 0,
            _ => throw new FormatException($"Unknown name '{token}' in the mob filter"),
        };
    }
}
