/*
 * Runs three calculator tools chosen by slug: a scientific expression evaluator, an interest
 * projection with contributions, and an IPv4 CIDR inspector and planner. Run sends each slug to
 * one handler. The handler reads its settings from ToolOptions, falling back to the raw input
 * text, and throws ArgumentException on bad values. It returns a ToolResult that pairs a
 * multi-line report with a one-line summary. The scientific path turns the whole expression into
 * tokens first, then parses and evaluates them in one precedence-climbing pass with no separate
 * syntax tree, while the subnet paths build IPv4Subnet values from CIDR text and let its Report
 * render the rows.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace DradaTo.Core;

public static class CalculatorNativeTools
{
    /// <summary>
    /// Holds the same three slugs that Run accepts, compared ordinally, so case must match exactly.
    /// </summary>
    public static readonly HashSet<string> Slugs = new(
    [
        "calculator", "nianlvli", "subnetmask"
    ], StringComparer.Ordinal);

    /// <summary>
    /// Any slug outside these three throws NotSupportedException instead of returning a result.
    /// </summary>
    public static ToolResult Run(string slug, string input, ToolOptions options) => slug switch
    {
        "calculator"  => Scientific(input, options),
        "nianlvli"    => Interest(input, options),
        "subnetmask"  => Subnet(input, options),
        _             => throw new NotSupportedException("This calculator is unavailable.")
    };

    // ── Scientific ────────────────────────────────────────────────────────────

    static ToolResult Scientific(string input, ToolOptions options)
    {
        // The named option wins over the raw input, and surrounding whitespace is trimmed before
        // the empty check.
        var expression = options.Value("calculator-expression", input).Trim();
        if (expression.Length == 0) throw new ArgumentException("Enter a mathematical expression.");
        // Any angle value other than "radians" evaluates in degrees.
        var angle    = options.Value("calculator-angle", "degrees");
        var value    = new ExpressionParser(expression, angle != "radians").Evaluate();
        // Rejects infinity and NaN, for example from sqrt(-1) or 10^400, so Format never has to
        // print them.
        if (!double.IsFinite(value)) throw new ArgumentException("The expression produced a non-finite result.");
        var baseMode = options.Value("calculator-base", "decimal");
        var rows     = new List<string> { "Expression: " + expression, "Decimal: " + Format(value) };
        if (baseMode != "decimal")
        {
            // The range check keeps the later cast to long defined (2^63 is excluded, as
            // long.MaxValue rounds up to it as a double); a fractional result such as 2.5 is
            // rejected rather than truncated.
            if (Math.Round(value) != value || value < long.MinValue || value >= -(double)long.MinValue)
                throw new ArgumentException("Binary, octal and hexadecimal output requires an integer result.");
            // The range check above makes this cast exact.
            var integer  = (long)value;
            var negative = integer < 0;
            // Negating long.MinValue would overflow, so that case keeps its own bits, which read
            // as 2^63 once converted to ulong; that is the correct magnitude.
            var magnitude = (ulong)(negative ? integer == long.MinValue ? long.MinValue : -integer : integer);
            var sign = negative ? "-" : "";
            // Binary and octal cast the magnitude back to long, and only 2^63 turns negative
            // there; Convert.ToString prints it as two's-complement bits, which are exactly the
            // digits of 2^63. For example -10 in binary gives "-0b1010" and 255 in hex gives
            // "0xFF", and any other base mode falls back to decimal text.
            var text = baseMode switch
            {
                "binary" => sign + "0b" + Convert.ToString((long)magnitude, 2),
                "octal"  => sign + "0o" + Convert.ToString((long)magnitude, 8),
                "hex"    => sign + "0x" + magnitude.ToString("X", CultureInfo.InvariantCulture),
                _        => Format(value)
            };
            // Capitalises the mode name for the label, so "hex" becomes "Hex: 0xFF".
            rows.Add(char.ToUpperInvariant(baseMode[0]) + baseMode[1..] + ": " + text);
        }
        rows.Add("Angle mode: " + (angle == "radians" ? "radians" : "degrees"));
        return new ToolResult(string.Join(Environment.NewLine, rows), "Calculated " + Format(value));
    }

    // ── Interest calculator ──────────────────────────────────────────────────

    static ToolResult Interest(string input, ToolOptions options)
    {
        // The input text becomes the principal only if it parses as an invariant-culture number;
        // otherwise the default is 10,000. The rate option is a percentage, so 5 becomes 0.05.
        var principal     = options.NumberValue("interest-principal",    double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 10_000);
        var annualRate    = options.NumberValue("interest-rate",          5) / 100.0;
        var termValue     = options.NumberValue("interest-term",          10);
        // A term given in months becomes fractional years, so 18 months gives 1.5.
        var termYears     = options.Value("interest-term-unit", "years") switch { "months" => termValue / 12.0, _ => termValue };
        var contribution  = options.NumberValue("interest-contribution",   0);
        var contributionFrequency = options.Value("interest-contribution-frequency", "monthly");
        var interestType  = options.Value("interest-type",        "compound");
        var compounding   = options.Value("interest-compounding", "monthly");
        // Rejects a rate of -100% or lower, a term of zero or less, and a term over 200 years.
        if (principal < 0 || annualRate <= -1 || termYears <= 0 || termYears > 200 || contribution < 0)
            throw new ArgumentException("Use a non-negative principal and contribution, a rate above -100%, and a term from 0 to 200 years.");
        // Any compounding value other than "daily" or "annual" means monthly periods.
        var periodsPerYear = compounding == "daily" ? 365 : compounding == "annual" ? 1 : 12;
        // A partial final period counts as a whole one: 1.5 years of monthly compounding gives 18
        // periods, and 1.5 years of daily compounding gives ceil(547.5) = 548.
        var totalPeriods   = Math.Max(1, (int)Math.Ceiling(termYears * periodsPerYear));
        var balance        = principal;
        var contributed    = principal;
        var rows           = new List<string>();
        for (var period = 1; period <= totalPeriods; period++)
        {
            // Years elapsed before this period starts, used to date simple-interest deposits.
            var elapsedYears = (period - 1) / (double)periodsPerYear;
            // Compound interest grows the whole balance each period, while simple interest adds a
            // fixed share of the original principal only, so deposits earn nothing through this
            // step.
            if (interestType == "compound") balance *= 1 + annualRate / periodsPerYear;
            else                            balance += principal * annualRate / periodsPerYear;
            // Annual deposits land on each year's last period. The default (monthly) lands every
            // period under monthly or annual compounding, and every 30th period under daily
            // compounding, because 365 / 12 truncates to 30.
            var addContribution = contributionFrequency switch
            {
                "none"    => false,
                "annual"  => period % periodsPerYear == 0,
                _         => period % Math.Max(1, periodsPerYear / 12) == 0
            };
            if (addContribution)
            {
                // Monthly deposits that fall in a longer period (annual compounding) are all made
                // together, e.g. twelve at once for each annual period.
                var deposit = contributionFrequency is "none" or "annual" ? contribution : contribution * Math.Max(1, 12 / periodsPerYear);
                balance     += deposit;
                contributed += deposit;
                // A simple-interest deposit is credited up front with all the interest it will
                // earn for the rest of the term, counted from the start of its period, because the
                // per-period step pays only on the principal.
                if (interestType == "simple")
                    balance += deposit * annualRate * Math.Max(0, termYears - elapsedYears);
            }
            // Adds one row per completed year plus one for the final period. The label is capped
            // at the term, so 548 daily periods on a 1.5-year term print 1.5 rather than about
            // 1.5014.
            if (period % periodsPerYear == 0 || period == totalPeriods)
                rows.Add(Format(Math.Min(termYears, period / (double)periodsPerYear)) + "\t" + Money(balance));
        }
        // Principal and every deposit are excluded, but the up-front simple-interest credits on
        // deposits count as interest.
        var interestEarned = balance - contributed;
        // For compound interest, 5% compounded monthly gives (1 + 0.05/12)^12 - 1, about 5.116%;
        // simple interest reports the nominal rate.
        var effectiveAnnual = interestType == "compound"
            ? Math.Pow(1 + annualRate / periodsPerYear, periodsPerYear) - 1 : annualRate;
        return new ToolResult($"Ending balance: {Money(balance)}\nTotal contributed: {Money(contributed)}\nInterest earned: {Money(interestEarned)}\nEffective annual rate: {Format(effectiveAnnual * 100)}%\n\nYear\tBalance\n{string.Join(Environment.NewLine, rows)}", $"Projected {Money(balance)} over {Format(termYears)} year(s)");
    }

    // ── IPv4 subnet ──────────────────────────────────────────────────────────

    static ToolResult Subnet(string input, ToolOptions options)
    {
        // IPv4Subnet throws on malformed CIDR text before any operation is chosen.
        var source    = options.Value("subnet-cidr", input).Trim();
        var subnet    = new IPv4Subnet(source);
        // Any operation other than "required-hosts" or "split" only inspects the parsed subnet.
        var operation = options.Value("subnet-operation", "inspect");
        if (operation == "required-hosts")
        {
            // The cast truncates fractional host counts.
            var hosts = (int)options.NumberValue("subnet-value", 50);
            if (hosts <= 0) throw new ArgumentException("Required hosts must be greater than zero.");
            // Adds host bits until the block holds enough usable addresses: one for 0 bits, two
            // for 1 bit, otherwise 2^bits - 2. For 50 hosts, 5 bits give 30 and 6 bits give 62, so
            // the prefix is /26. If even 31 bits are too few, the loop stops at 32 and gives /0.
            var hostBits = 0;
            while (hostBits < 32 && (hostBits == 0 ? 1 : hostBits == 1 ? 2 : (1L << hostBits) - 2) < hosts) hostBits++;
            var prefix = 32 - hostBits;
            // Refuses a planned block larger than the parent.
            if (prefix < subnet.Prefix) throw new ArgumentException("The requested host count does not fit inside the parent CIDR.");
            // The planned block is built from the input address, not the parent network, and the
            // constructor masks it to the new prefix.
            var planned = new IPv4Subnet($"{subnet.AddressString}/{prefix}");
            return new ToolResult(planned.Report($"Required usable hosts: {hosts}\nRecommended prefix: /{prefix}"), $"Planned /{prefix} for {hosts} host(s)");
        }
        if (operation == "split")
        {
            // By default the parent is split in two, capped at /32.
            var newPrefix = (int)options.NumberValue("subnet-value", Math.Min(32, subnet.Prefix + 1));
            if (newPrefix <= subnet.Prefix || newPrefix > 32) throw new ArgumentException("The new prefix must be larger than the parent prefix and no greater than /32.");
            // Splitting a /16 into /24s gives 256 children of 256 addresses each.
            var subnets = 1UL << (newPrefix - subnet.Prefix);
            var size    = 1UL << (32 - newPrefix);
            // At most 256 children are listed; splitting a /8 into /24s lists 256 and reports the
            // other 65,280.
            var shown   = Math.Min(subnets, 256);
            var builder = new StringBuilder();
            // Each child starts size addresses after the previous one, counting from the parent
            // network. All children lie inside the aligned parent, so the uint cast does not wrap.
            for (ulong i = 0; i < shown; i++) builder.AppendLine($"{IPv4Subnet.String((uint)(subnet.Network + i * size))}/{newPrefix}");
            if (subnets > shown) builder.Append($"… {subnets - shown} additional subnet(s) not shown");
            return new ToolResult(subnet.Report($"Split prefix: /{newPrefix}\nChild subnets: {subnets}") + "\n\nSubnets\n" + builder.ToString().TrimEnd(), $"Split into {subnets} subnet(s)");
        }
        return new ToolResult(subnet.Report(null), $"Inspected {subnet.NetworkString}/{subnet.Prefix}");
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    static string Format(double value)
    {
        // Values within 5e-15 of zero print as "0", which hides rounding residue such as sin(180)
        // in degree mode.
        if (Math.Abs(value) < 5e-15) return "0";
        // Whole numbers below 9e15 print without a decimal point or exponent; everything else uses
        // 12 significant digits, so 0.1 + 0.2 prints as 0.3.
        return Math.Round(value) == value && Math.Abs(value) < 9e15
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("G12", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always two decimals, invariant culture, no digit grouping.
    /// </summary>
    static string Money(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    // ── IPv4Subnet ───────────────────────────────────────────────────────────

    sealed class IPv4Subnet
    {
        /// <summary>
        /// The address as typed, host bits included; Network and Broadcast are derived from it in
        /// the constructor.
        /// </summary>
        public uint Address { get; }
        public int Prefix { get; }
        public uint Mask { get; }
        public uint Network { get; }
        public uint Broadcast { get; }
        public string AddressString => String(Address);
        public string NetworkString => String(Network);

        /// <summary>
        /// Requires exactly one slash, a prefix from 0 through 32, and four dot-separated octets
        /// that each parse as a byte.
        /// </summary>
        public IPv4Subnet(string source)
        {
            var parts = source.Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var prefix) || prefix is < 0 or > 32)
                throw new ArgumentException("Enter IPv4 CIDR notation such as 192.168.10.42/24.");
            var octets = parts[0].Split('.');
            if (octets.Length != 4 || octets.Any(value => !byte.TryParse(value, out _)))
                throw new ArgumentException("Enter a valid IPv4 address.");
            Address   = octets.Aggregate(0u, (value, octet) => (value << 8) | byte.Parse(octet, CultureInfo.InvariantCulture));
            Prefix    = prefix;
            // /0 is handled separately because C# uses only the low five bits of a uint shift
            // count, so shifting by 32 would keep all ones. For /24 the mask is 0xFFFFFF00.
            Mask      = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            Network   = Address & Mask;
            Broadcast = Network | ~Mask;
        }

        public string Report(string? extra)
        {
            // Counted as ulong so that /0 gives 2^32 without overflow.
            var total  = 1UL << (32 - Prefix);
            // /31 and /32 get no separate network and broadcast addresses here, so every address
            // counts as usable and the first and last usable addresses equal Network and
            // Broadcast.
            var usable = Prefix == 32 ? 1UL : Prefix == 31 ? 2 : total - 2;
            var first  = Prefix >= 31 ? Network : Network + 1;
            var last   = Prefix >= 31 ? Broadcast : Broadcast - 1;
            // Shows each mask octet as eight binary digits; /20 gives
            // 11111111.11111111.11110000.00000000.
            var maskBinary = string.Join('.', new[] { 24, 16, 8, 0 }.Select(shift => Convert.ToString((Mask >> shift) & 0xff, 2).PadLeft(8, '0')));
            var first8 = Address >> 24;
            // The legacy class depends on the first octet only: below 128 is A, below 192 is B,
            // below 224 is C, and anything higher is D/E.
            var family = first8 < 128 ? "A" : first8 < 192 ? "B" : first8 < 224 ? "C" : "D/E";
            // A null extra row is dropped by the Where filter, so a plain inspection starts at the
            // input address.
            return string.Join(Environment.NewLine, new[]
            {
                extra, "Input address: " + AddressString, $"Prefix: /{Prefix}", "Subnet mask: " + String(Mask), "Wildcard mask: " + String(~Mask),
                "Mask (binary): " + maskBinary, "Network: " + NetworkString, "First usable: " + String(first), "Last usable: " + String(last), "Broadcast: " + String(Broadcast),
                $"Total addresses: {total}", $"Usable addresses: {usable}", "Legacy class: " + family, "Private range: " + (IsPrivate ? "yes" : "no")
            }.Where(row => row is not null));
        }

        bool IsPrivate =>
            (Address & 0xff000000u) == 0x0a000000u ||
            (Address & 0xfff00000u) == 0xac100000u ||
            (Address & 0xffff0000u) == 0xc0a80000u;

        /// <summary>
        /// Writes the four bytes in dotted-decimal form, most significant first.
        /// </summary>
        public static string String(uint value) => string.Join('.', new[] { 24, 16, 8, 0 }.Select(shift => ((value >> shift) & 0xff).ToString(CultureInfo.InvariantCulture)));
    }

    // ── ExpressionParser ─────────────────────────────────────────────────────

    sealed class ExpressionParser(string source, bool degrees)
    {
        enum TokenKind { Number, Identifier, Operator, Left, Right, End }
        /// <summary>
        /// Number carries the parsed value for Number tokens only; the other kinds use Text.
        /// </summary>
        readonly record struct Token(TokenKind Kind, string Text, double Number = 0);

        /// <summary>
        /// The whole source is tokenised when the parser is built, so lexical errors surface before
        /// any evaluation. The list always ends with an End token, so Peek never runs past it.
        /// </summary>
        readonly List<Token> _tokens = Lex(source);
        readonly bool        _degrees = degrees;
        /// <summary>
        /// Position of the next unread token.
        /// </summary>
        int                  _index;

        /// <summary>
        /// A higher number binds tighter, and the bitwise operators sit below the arithmetic ones,
        /// so 1 + 2 &lt;&lt; 3 is (1 + 2) &lt;&lt; 3 = 24.
        /// </summary>
        static readonly Dictionary<string, int> Precedence = new()
        {
            ["|"] = 1, ["xor"] = 2, ["&"] = 3, ["<<"] = 4, [">>"] = 4,
            ["+"] = 5, ["-"] = 5, ["*"] = 6, ["/"] = 6, ["%"] = 6, ["^"] = 7
        };

        public double Evaluate()
        {
            // Tokens left after a complete expression are rejected. This is also how "2pi" fails,
            // since placing terms side by side is not multiplication.
            var value = ParseExpression(0);
            if (Peek.Kind != TokenKind.End) throw new ArgumentException("Unexpected token in expression.");
            return value;
        }

        double ParseExpression(int minimum)
        {
            var lhs = Unary();
            while (Peek is { Kind: TokenKind.Operator } op && Precedence.TryGetValue(op.Text, out var precedence) && precedence >= minimum)
            {
                Advance();
                // Requiring a higher minimum on the right folds same-level operators from the
                // left, so 8 - 3 - 2 is 3. "^" reuses its own level and so groups from the right:
                // 2 ^ 3 ^ 2 is 2 ^ 9 = 512.
                var rhs = ParseExpression(op.Text == "^" ? precedence : precedence + 1);
                lhs = Apply(op.Text, lhs, rhs);
            }
            return lhs;
        }

        double Unary()
        {
            // Prefix signs bind tighter than every binary operator, "^" included, so -2 ^ 2 parses
            // as (-2) ^ 2 = 4.
            if (Peek is { Kind: TokenKind.Operator } op && op.Text is "+" or "-" or "~")
            {
                Advance();
                var value = Unary();
                // "~" needs an integral operand and returns its bitwise complement, so ~5 is -6.
                return op.Text switch { "+" => value, "-" => -value, _ => ~Integer(value) };
            }
            var result = Primary();
            // Postfix "!" binds before prefix signs, so -3! is -(3!) = -6, and a repeated "!"
            // applies again, making 3!! equal to 720.
            while (Peek is { Kind: TokenKind.Operator } suffix && suffix.Text == "!")
            {
                Advance();
                result = Factorial(result);
            }
            return result;
        }

        double Primary()
        {
            if (Peek.Kind == TokenKind.Number) return Advance().Number;
            if (Peek.Kind == TokenKind.Identifier)
            {
                var name = Advance().Text;
                // "pi" and "e" are the only bare names; any other name must be followed by a
                // single argument in parentheses.
                if (name == "pi") return Math.PI;
                if (name == "e") return Math.E;
                if (Peek.Kind != TokenKind.Left) throw new ArgumentException("Unknown constant: " + name + ".");
                Advance();
                var argument = ParseExpression(0);
                if (Peek.Kind != TokenKind.Right) throw new ArgumentException("Missing closing parenthesis after " + name + ".");
                Advance();
                return Function(name, argument);
            }
            if (Peek.Kind == TokenKind.Left)
            {
                Advance();
                var value = ParseExpression(0);
                if (Peek.Kind != TokenKind.Right) throw new ArgumentException("Missing closing parenthesis.");
                Advance();
                return value;
            }
            throw new ArgumentException("Expected a number, constant or function.");
        }

        double Function(string name, double value)
        {
            // In degree mode the forward trigonometric functions convert their input, and the
            // inverse ones convert their output back, so asin(0.5) is about 30. The hyperbolic and
            // other functions ignore the mode.
            var radians = _degrees ? value * Math.PI / 180 : value;
            return name switch
            {
                "sin"   => Math.Sin(radians),
                "cos"   => Math.Cos(radians),
                "tan"   => Math.Tan(radians),
                "asin"  => _degrees ? Math.Asin(value) * 180 / Math.PI : Math.Asin(value),
                "acos"  => _degrees ? Math.Acos(value) * 180 / Math.PI : Math.Acos(value),
                "atan"  => _degrees ? Math.Atan(value) * 180 / Math.PI : Math.Atan(value),
                "sinh"  => Math.Sinh(value),
                "cosh"  => Math.Cosh(value),
                "tanh"  => Math.Tanh(value),
                "ln"    => Math.Log(value),
                "log"   => Math.Log10(value),
                "exp"   => Math.Exp(value),
                "sqrt"  => Math.Sqrt(value),
                "cbrt"  => Math.Cbrt(value),
                "abs"   => Math.Abs(value),
                "floor" => Math.Floor(value),
                "ceil"  => Math.Ceiling(value),
                "round" => Math.Round(value),
                _       => throw new ArgumentException("Unsupported function: " + name + ".")
            };
        }

        /// <summary>
        /// A zero divisor throws instead of producing infinity or NaN. The bitwise and shift
        /// operators work on exact 64-bit integers and turn the result back into a double.
        /// </summary>
        static double Apply(string symbol, double lhs, double rhs) => symbol switch
        {
            "+"   => lhs + rhs,
            "-"   => lhs - rhs,
            "*"   => lhs * rhs,
            "/"   => rhs == 0 ? throw new ArgumentException("Division by zero.") : lhs / rhs,
            "%"   => rhs == 0 ? throw new ArgumentException("Division by zero.") : lhs % rhs,
            "^"   => Math.Pow(lhs, rhs),
            "&"   => Integer(lhs) & Integer(rhs),
            "|"   => Integer(lhs) | Integer(rhs),
            "xor" => Integer(lhs) ^ Integer(rhs),
            "<<"  => Integer(lhs) << Shift(rhs),
            ">>"  => Integer(lhs) >> Shift(rhs),
            _     => throw new ArgumentException("Unsupported operator: " + symbol + ".")
        };

        static long Integer(double value)
        {
            // Uses the same range test as the base output in Scientific: it excludes 2^63, where
            // the cast to long would be undefined.
            if (!double.IsFinite(value) || Math.Round(value) != value || value < long.MinValue || value >= -(double)long.MinValue)
                throw new ArgumentException("Bitwise operations require 64-bit integer operands.");
            return (long)value;
        }

        static int Shift(double value)
        {
            var amount = Integer(value);
            // Limits the count to 0 through 63, since C# would otherwise use only the low six bits
            // of a long shift count.
            if (amount is < 0 or > 63) throw new ArgumentException("Shift count must be from 0 through 63.");
            return (int)amount;
        }

        static double Factorial(double value)
        {
            // 170 is the largest n whose factorial fits in a double; 171! overflows to infinity.
            if (Math.Round(value) != value || value < 0 || value > 170) throw new ArgumentException("Factorial requires an integer from 0 through 170.");
            double product = 1;
            // Multiplies 2 through n, so 0! and 1! both stay 1.
            for (var i = 2; i <= value; i++) product *= i;
            return product;
        }

        Token Peek   => _tokens[_index];
        Token Advance() => _tokens[_index++];

        static List<Token> Lex(string source)
        {
            var tokens = new List<Token>();
            var index  = 0;
            // Lowercasing makes names case-insensitive, so "SIN(PI)" works, and lets the exponent
            // check look for "e" alone.
            source = source.ToLowerInvariant();
            while (index < source.Length)
            {
                var ch = source[index];
                if (char.IsWhiteSpace(ch)) { index++; continue; }
                // A number is a run of digits and dots with at most one exponent "e", which may
                // take a sign. Malformed runs such as "1.2.3" or "2e" then fail double.TryParse.
                if (char.IsDigit(ch) || ch == '.')
                {
                    var start = index; var exponent = false;
                    while (index < source.Length)
                    {
                        ch = source[index];
                        if (char.IsDigit(ch) || ch == '.') { index++; continue; }
                        if (ch == 'e' && !exponent)
                        {
                            exponent = true; index++;
                            if (index < source.Length && source[index] is '+' or '-') index++;
                            continue;
                        }
                        break;
                    }
                    if (!double.TryParse(source[start..index], NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) throw new ArgumentException("Invalid number in expression.");
                    tokens.Add(new(TokenKind.Number, "", number));
                    continue;
                }
                if (char.IsLetter(ch))
                {
                    // Consecutive letters form one word, so "sinx" is a single unknown name; "xor"
                    // is the only word treated as an operator.
                    var start = index;
                    while (index < source.Length && char.IsLetter(source[index])) index++;
                    var word = source[start..index];
                    tokens.Add(word == "xor" ? new(TokenKind.Operator, word) : new(TokenKind.Identifier, word));
                    continue;
                }
                if (ch == '(') { tokens.Add(new(TokenKind.Left, "(")); index++; continue; }
                if (ch == ')') { tokens.Add(new(TokenKind.Right, ")")); index++; continue; }
                // Only doubled "<<" and ">>" are operators; a lone "<" or ">" reaches the
                // unsupported-character error.
                if ((ch == '<' || ch == '>') && index + 1 < source.Length && source[index + 1] == ch)
                {
                    tokens.Add(new(TokenKind.Operator, new string(ch, 2))); index += 2; continue;
                }
                // "!" has no precedence entry, so it works only as a postfix in Unary; in binary
                // position it ends the expression and Evaluate rejects it.
                if ("+-*/%^&|~!".Contains(ch))
                {
                    tokens.Add(new(TokenKind.Operator, ch.ToString())); index++; continue;
                }
                throw new ArgumentException($"Unsupported character in expression: {ch}.");
            }
            tokens.Add(new(TokenKind.End, ""));
            return tokens;
        }
    }
}
