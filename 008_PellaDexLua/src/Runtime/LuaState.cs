/*
 * LuaState holds one interpreter's shared state: the globals, the metatable shared by all strings,
 * the step budget, the call depth and the current chunk and line. Load lexes and compiles source
 * into a closure. Run gives only the outermost run a fresh budget, then hands off to Call. Call
 * resolves `__call`, charges one step, enforces the depth limit and adds a location to errors from
 * built-in functions. The operator methods (indexing, arithmetic, comparison, concatenation,
 * length and display) try the plain rules first and fall back to metamethods found through MetaOf.
 * Those metamethods run through Call, so they count against the same budget and depth.
 */
using System.Runtime.CompilerServices;
using PellaDex.Lua.Library;

namespace PellaDex.Lua.Runtime;

/// <summary>The interpreter: globals, metatables, the library functions, and the step budget.</summary>
public sealed class LuaState
{
    /// <summary>
    /// Also seeds `_remaining`, so a call made before any Run still has a finite budget.
    /// </summary>
    public const long DefaultBudget = 10_000_000;
    /// <summary>
    /// Caps nested Call invocations independently of the .NET stack; going past it raises "stack
    /// overflow" even when native stack remains.
    /// </summary>
    private const int MaxDepth = 180;

    /// <summary>
    /// Opens the base, string, table and math libraries against this state, so every new state
    /// starts with them.
    /// </summary>
    public LuaState()
    {
        BaseLibrary.Open(this);
        StringLibrary.Open(this);
        TableLibrary.Open(this);
        MathLibrary.Open(this);
    }

    /// <summary>
    /// Order is load-bearing: each member indexes `ArithEvents` by position, and Arithmetic treats
    /// every member from `BAnd` onward as bitwise.
    /// </summary>
    internal enum Arith { Add, Sub, Mul, Div, Mod, Pow, IDiv, BAnd, BOr, BXor, Shl, Shr }

    /// <summary>
    /// Kept parallel to `Arith`, so `ArithEvents[(int)op]` is the metamethod name for that
    /// operator.
    /// </summary>
    private static readonly string[] ArithEvents =
        ["__add", "__sub", "__mul", "__div", "__mod", "__pow", "__idiv", "__band", "__bor", "__bxor", "__shl", "__shr"];

    /// <summary>The global table: <c>print</c>, <c>math</c>, etc. all live here.</summary>
    public LuaTable Globals { get; } = new();

    /// <summary>The shared metatable of every string value.</summary>
    internal LuaTable StringMeta { get; } = new();

    /// <summary>Maximum steps one outermost run may take.</summary>
    public long Budget { get; set; } = DefaultBudget;

    /// <summary>Where <c>print</c> goes.</summary>
    public Action<string>? Output { get; set; }

    /// <summary>Source of randomness for the <c>math</c> library.</summary>
    public ILuaRandom? Random { get; set; }

    /// <summary>
    /// Count of Call frames currently active; Run reads zero as "outermost".
    /// </summary>
    int _depth;
    /// <summary>
    /// Keyed by reference identity without keeping the object alive, so each object keeps the
    /// number it got first.
    /// </summary>
    readonly ConditionalWeakTable<object, object> _addresses = new();
    /// <summary>
    /// The first object shown gets 1, which prints as `0x00000001`.
    /// </summary>
    long _nextAddress = 1;
    /// <summary>
    /// Steps left in the current outermost run; only Spend decrements it.
    /// </summary>
    long _remaining = DefaultBudget;

    /// <summary>The chunk (source name) and line currently executing — for error messages.</summary>
    internal string Chunk { get; set; } = "?";

    /// <summary>
    /// Paired with Chunk to prefix error messages; reset to 0 when an outermost run ends.
    /// </summary>
    internal int Line { get; set; }

    // -- compiling & running --------------------------------------------------------------

    /// <summary>Compiles source into a callable function without running it.</summary>
    /// <exception cref="LuaException">The source does not parse.</exception>
    public LuaFunction Load(string source, string chunk)
    {
        // Lexing runs fully before compiling. The resulting closure gets an empty upvalue array,
        // as a top-level chunk has nothing to capture.
        var tokens = new Syntax.Lexer(source, chunk).Read();
        var proto = new Syntax.Compiler(tokens, chunk).CompileChunk();
        return new LuaClosure(proto, []);
    }

    /// <summary>Runs <paramref name="function"/>, giving it one fresh budget.</summary>
    public LuaValue[] Run(LuaFunction function, params LuaValue[] args)
    {
        // A nested Run, such as one from a builtin during a script, keeps the outer run's
        // remaining budget rather than refilling it.
        bool outermost = _depth == 0;
        if (outermost) _remaining = Budget;
        try { return Call(LuaValue.Of(function), args); }
        finally { if (outermost) { Chunk = "?"; Line = 0; } }
    }

    /// <summary>Parses and runs a chunk in one step.</summary>
    public LuaValue[] DoString(string source, string chunk = "script")
        => Run(Load(source, chunk));

    /// <summary>Calls a function or a callable table.</summary>
    public LuaValue[] Call(LuaValue callee, LuaValue[] args)
    {
        // A non-function callee is retried through its `__call` handler, which receives the callee
        // itself as the first argument.
        if (callee.AsFunction is not { } function)
        {
            var call = MetaOf(callee, "__call");
            if (!call.IsNil)
            {
                // A __call chain that leads back to itself would otherwise recurse without limit.
                if (!RuntimeHelpers.TryEnsureSufficientExecutionStack()) throw Error("stack overflow");
                return Call(call, [callee, .. args]);
            }
            throw Error("attempt to call a " + TypeName(callee) + " value");
        }

        // Every real function invocation costs one step, and it is charged even when the depth
        // check below then fails.
        Spend();
        // The depth is raised before the check, so the failure branch must undo it itself; the
        // `finally` below only covers the `try`.
        if (++_depth > MaxDepth || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
        {
            _depth--;
            throw Error("stack overflow");
        }
        try
        {
            // Errors from a builtin that carry no position yet get the current chunk and line
            // here. Errors from Lua closures pass through unchanged.
            return function.Invoke(this, args);
        }
        catch (LuaException e) when (!e.Placed && function is LuaBuiltin)
        {
            // Back at a call into Lua: prefix the location of wherever the library call was made.
            throw Placed(e.Value);
        }
        finally
        {
            _depth--;
        }
    }

    /// <summary>
    /// With a budget of 3, three calls leave `_remaining` at 0 and the fourth drives it to -1 and
    /// throws. The budget exception is not a Placed LuaException.
    /// </summary>
    internal void Spend()
    {
        if (--_remaining < 0)
            throw new LuaBudgetException($"{Chunk}:{Line}: the script ran too long (more than {Budget} steps)");
    }

    /// <summary>A positioned error a library can throw without knowing what called it.</summary>
    public LuaException Error(string message) => Placed(LuaValue.Of(message));

    /// <summary>
    /// Only string error values get the `chunk:line: ` prefix; other values are kept as they are.
    /// Setting `Placed` stops Call and SetIndex from prefixing the same error twice.
    /// </summary>
    internal LuaException Placed(LuaValue value)
        => new(value.IsString ? LuaValue.Of($"{Chunk}:{Line}: {value.AsString}") : value) { Placed = true };

    /// <summary>A built-in function.</summary>
    public static LuaValue Function(string name, Func<LuaState, LuaValue[], LuaValue[]> body)
        => LuaValue.Of(new LuaBuiltin(name, body));

    /// <summary>The eight-hex-digit tag printed inside an object's text form (<c>table: 0x0000000a</c>).</summary>
    internal string Address(object o)
    {
        // The number is assigned on first sight and never changes: the tenth distinct object
        // prints as `0x0000000a`.
        long n = (long)_addresses.GetValue(o, _ => _nextAddress++);
        return "0x" + n.ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
    }

    // -- types & metatables ---------------------------------------------------------------

    public static string TypeName(LuaValue v) => v.Type switch
    {
        LuaType.Nil => "nil",
        LuaType.Boolean => "boolean",
        LuaType.Number => "number",
        LuaType.String => "string",
        LuaType.Table => "table",
        LuaType.Function => "function",
        _ => "userdata",
    };

    /// <summary>
    /// Only tables and userdata carry their own metatables; every string shares StringMeta, and
    /// nil, booleans, numbers and functions have none.
    /// </summary>
    public LuaTable? MetatableOf(LuaValue v) => v.Type switch
    {
        LuaType.Table => v.AsTable!.Metatable,
        LuaType.UserData => v.AsUserData!.Metatable,
        LuaType.String => StringMeta,
        _ => null,
    };

    /// <summary>
    /// Yields nil both when there is no metatable and when the field is absent, so callers test
    /// only `IsNil`.
    /// </summary>
    internal LuaValue MetaOf(LuaValue v, string name)
        => MetatableOf(v)?.Get(name) ?? LuaValue.Nil;

    // -- indexing, arithmetic, comparison (metamethod-aware) ------------------------------

    public LuaValue Index(LuaValue target, LuaValue key)
    {
        // Follows at most 100 `__index` tables. A raw hit, or a miss with no handler, returns at
        // once, and a function handler ends the chain with its first result.
        for (int hops = 0; hops < 100; hops++)
        {
            LuaValue handler;
            if (target.AsTable is { } table)
            {
                var found = table.Get(key);
                // A table miss without a handler is simply nil; only non-table values without
                // `__index` raise an error.
                if (!found.IsNil || table.Metatable is null) return found;
                handler = table.Metatable.Get("__index");
                if (handler.IsNil) return found;
            }
            else
            {
                handler = MetaOf(target, "__index");
                if (handler.IsNil) throw Error("attempt to index a " + TypeName(target) + " value" + Describe(key));
            }

            if (handler.Type == LuaType.Function)
                return First(Call(handler, [target, key]));
            // A non-function handler, such as a table, becomes the next target and is indexed
            // again, possibly through its own metatable.
            target = handler;
        }
        throw Error("'__index' chain too long; possible loop");
    }

    /// <summary>
    /// Mirrors Index, except that `__newindex` is consulted only when the key is absent: an
    /// existing key is always overwritten in place.
    /// </summary>
    public void SetIndex(LuaValue target, LuaValue key, LuaValue value)
    {
        for (int hops = 0; hops < 100; hops++)
        {
            LuaValue handler;
            if (target.AsTable is { } table)
            {
                if (table.Metatable is not null && table.Get(key).IsNil
                    && !(handler = table.Metatable.Get("__newindex")).IsNil)
                { /* defer to the handler below */ }
                else
                {
                    // Table.Set throws unplaced errors for nil or NaN keys, so the location is
                    // added here.
                    try { table.Set(key, value); }
                    catch (LuaException e) when (!e.Placed) { throw Placed(e.Value); }
                    return;
                }
            }
            else
            {
                handler = MetaOf(target, "__newindex");
                if (handler.IsNil) throw Error("attempt to index a " + TypeName(target) + " value" + Describe(key));
            }

            if (handler.Type == LuaType.Function)
            {
                Call(handler, [target, key, value]);
                return;
            }
            target = handler;
        }
        throw Error("'__newindex' chain too long; possible loop");
    }

    private static string Describe(LuaValue key) => key.IsString ? " (field '" + key.AsString + "')" : "";

    /// <summary>
    /// An empty result list reads as nil, the same as a missing return value.
    /// </summary>
    public static LuaValue First(LuaValue[] values) => values.Length > 0 ? values[0] : LuaValue.Nil;

    internal LuaValue Arithmetic(Arith op, LuaValue a, LuaValue b)
    {
        // Bitwise operators need both operands to convert to integers; anything else falls through
        // to the metamethod search.
        if (op >= Arith.BAnd)
        {
            if (Numbers.ToInteger(a) is { } x && Numbers.ToInteger(b) is { } y)
                return LuaValue.Of(Bitwise(op, x, y));
        }
        else
        {
            var left = Numbers.Coerce(a);
            var right = Numbers.Coerce(b);
            if (left.IsNumber && right.IsNumber)
                return Numeric(op, left, right);
        }

        // The left operand's handler wins, and the right operand's is tried only when the left has
        // none.
        var meta = MetaOf(a, ArithEvents[(int)op]);
        if (meta.IsNil) meta = MetaOf(b, ArithEvents[(int)op]);
        if (!meta.IsNil) return First(Call(meta, [a, b]));

        // Picks the first operand that does not coerce to a number. For a bitwise operator where
        // both are numbers, the failure must be a non-integral value, such as 1.5.
        var bad = Numbers.Coerce(a).IsNumber ? b : a;
        if (op >= Arith.BAnd && bad.IsNumber) throw Error("number has no integer representation");
        throw Error($"attempt to perform {(op >= Arith.BAnd ? "bitwise operation" : "arithmetic")} on a {TypeName(bad)} value");
    }

    private LuaValue Numeric(Arith op, LuaValue a, LuaValue b)
    {
        // Two integers stay integers except for `/` and `^`, which always give floats: `7 // 2` is
        // 3, but `7 / 2` is 3.5.
        if (a.IsInteger && b.IsInteger && op is not (Arith.Div or Arith.Pow))
        {
            long x = a.AsInteger, y = b.AsInteger;
            return LuaValue.Of(op switch
            {
                Arith.Add => x + y,
                Arith.Sub => x - y,
                Arith.Mul => x * y,
                Arith.Mod => IntMod(x, y),
                _ => IntDiv(x, y),                      // IDiv
            });
        }

        // Any float operand, or `/` and `^` on integers, turns both operands into floats.
        double p = a.AsFloat, q = b.AsFloat;
        return LuaValue.Of(op switch
        {
            Arith.Add => p + q,
            Arith.Sub => p - q,
            Arith.Mul => p * q,
            Arith.Div => p / q,
            Arith.Mod => FloatMod(p, q),
            Arith.Pow => Power(p, q),
            _ => Math.Floor(p / q),                     // IDiv
        });
    }

    /// <summary>
    /// Floored modulo, where the result takes the divisor's sign. For `-7 % 3`, .NET gives -1, and
    /// since the signs differ the result becomes -1 + 3 = 2.
    /// </summary>
    private long IntMod(long x, long y)
    {
        if (y == 0) throw Error("attempt to perform 'n%%0'");
        // long.MinValue % -1 is 0, but .NET throws OverflowException for it; the result is exact.
        if (y == -1) return 0;
        long r = x % y;
        return r == 0 || (r ^ y) >= 0 ? r : r + y;
    }

    /// <summary>
    /// Floored division: for `-7 // 2`, .NET truncates to -3 with a nonzero remainder and mixed
    /// signs, so the result is -4. Dividing by -1 negates unchecked, so `long.MinValue // -1`
    /// yields `long.MinValue` instead of throwing.
    /// </summary>
    private long IntDiv(long x, long y)
    {
        if (y == 0) throw Error("attempt to perform 'n//0'");
        if (y == -1) return unchecked(-x);
        long q = x / y;
        return x % y == 0 || (x ^ y) >= 0 ? q : q - 1;
    }

    /// <summary>
    /// Same flooring as IntMod: `-7.5 % 2` is -1.5 in .NET and is adjusted to 0.5.
    /// </summary>
    private static double FloatMod(double p, double q)
        => p % q is var r && (r == 0 || (r < 0) == (q < 0)) ? r : r + q;

    /// <summary>
    /// Non-finite values, a base of 0 or 1, and an exponent of 0.5 use the library. Otherwise the
    /// exponent must be integral. For 3^5, the bits of 5 (101) multiply 3 by 81, giving 243, and
    /// 2^-2 squares to 4 and returns 0.25.
    /// </summary>
    private double Power(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y) || x == 0 || x == 1)
            return Math.Pow(x, y);
        if (y == 0.5)
            return Math.Sqrt(x);

        // Other exponents must be integers: raise by repeated squaring.
        long exponent = Numbers.FloatToInteger(y) ?? throw Error("fractional powers are not supported (except 0.5); see docs/modding/lua.md");
        double result = 1, bit = x;
        for (ulong p = (ulong)(exponent < 0 ? -(exponent + 1) + 1 : exponent); p > 0; p >>= 1, bit *= bit)
            if ((p & 1) != 0) result *= bit;
        return exponent < 0 ? 1 / result : result;
    }

    /// <summary>
    /// Shift right is a left shift by the negated count. `long.MinValue` cannot be negated, so it
    /// maps to `long.MaxValue`, which ShiftLeft turns into 0.
    /// </summary>
    private static long Bitwise(Arith op, long x, long y) => op switch
    {
        Arith.BAnd => x & y,
        Arith.BOr => x | y,
        Arith.BXor => x ^ y,
        Arith.Shl => ShiftLeft(x, y),
        _ => ShiftLeft(x, y == long.MinValue ? long.MaxValue : -y),     // Shr
    };

    /// <summary>
    /// Shifts of 64 or more in either direction give 0. Right shifts fill with zeros: -1 shifted
    /// right by 60 is 15.
    /// </summary>
    private static long ShiftLeft(long x, long n) => n is <= -64 or >= 64 ? 0 : n < 0 ? (long)((ulong)x >> (int)-n) : x << (int)n;

    /// <summary>
    /// The `__unm` handler receives the operand twice, in the same two-argument shape as the binary
    /// operators.
    /// </summary>
    internal LuaValue Negate(LuaValue a)
    {
        var number = Numbers.Coerce(a);
        if (number.IsInteger) return LuaValue.Of(-number.AsInteger);
        if (number.IsFloat) return LuaValue.Of(-number.AsFloat);
        var meta = MetaOf(a, "__unm");
        if (meta.IsNil) throw Error("attempt to perform arithmetic on a " + TypeName(a) + " value");
        return First(Call(meta, [a, a]));
    }

    internal LuaValue BitNot(LuaValue a)
    {
        if (Numbers.ToInteger(a) is { } n) return LuaValue.Of(~n);
        var meta = MetaOf(a, "__bnot");
        if (meta.IsNil) throw Error("attempt to perform bitwise operation on a " + TypeName(a) + " value");
        return First(Call(meta, [a, a]));
    }

    /// <summary>
    /// String length counts UTF-16 code units and ignores the string metatable. For other values
    /// `__len` takes priority over the raw table border.
    /// </summary>
    internal LuaValue Length(LuaValue a)
    {
        if (a.IsString) return LuaValue.Of(a.AsString!.Length);
        var meta = MetaOf(a, "__len");
        if (!meta.IsNil) return First(Call(meta, [a]));
        if (a.AsTable is not { } table) throw Error("attempt to get length of a " + TypeName(a) + " value");
        return LuaValue.Of(table.Length);
    }

    /// <summary>
    /// Numbers join as their text form. Otherwise the left operand's `__concat` is tried first, and
    /// the error names the first non-textual operand.
    /// </summary>
    internal LuaValue Concat(LuaValue a, LuaValue b)
    {
        bool textual(LuaValue v) => v.IsString || v.IsNumber;
        if (textual(a) && textual(b)) return LuaValue.Of(a.ToString() + b.ToString());
        var meta = MetaOf(a, "__concat");
        if (meta.IsNil) meta = MetaOf(b, "__concat");
        if (!meta.IsNil) return First(Call(meta, [a, b]));
        throw Error("attempt to concatenate a " + TypeName(textual(a) ? b : a) + " value");
    }

    /// <summary><c>==</c> with <c>__eq</c>: equal primitives, host-equal user data, or matching equality handlers.</summary>
    public bool AreEqual(LuaValue a, LuaValue b)
    {
        // Userdata compare by their host objects, and `__eq` is consulted only when both operands
        // are tables.
        if (a.Equals(b)) return true;
        if (a.AsUserData is { } ud && b.AsUserData is { } other)
            return ReferenceEquals(ud.Host, other.Host) || Equals(ud.Host, other.Host);
        if (a.Type != LuaType.Table || b.Type != LuaType.Table) return false;
        var meta = MetaOf(a, "__eq");
        if (meta.IsNil) meta = MetaOf(b, "__eq");
        return !meta.IsNil && First(Call(meta, [a, b])).IsTruthy;
    }

    /// <summary>
    /// A number compared with a string matches neither fast path, so it needs a metamethod or
    /// raises an error.
    /// </summary>
    internal bool LessThan(LuaValue a, LuaValue b)
    {
        if (a.IsNumber && b.IsNumber) return Numbers.Less(a, b);
        if (a.IsString && b.IsString) return string.CompareOrdinal(a.AsString, b.AsString) < 0;
        return Compared("__lt", a, b);
    }

    internal bool LessOrEqual(LuaValue a, LuaValue b)
    {
        if (a.IsNumber && b.IsNumber) return Numbers.LessOrEqual(a, b);
        if (a.IsString && b.IsString) return string.CompareOrdinal(a.AsString, b.AsString) <= 0;
        return Compared("__le", a, b);
    }

    /// <summary>
    /// Shared by `&lt;` and `&lt;=`: the left handler is tried before the right, and the result is
    /// reduced to truthiness.
    /// </summary>
    private bool Compared(string name, LuaValue a, LuaValue b)
    {
        var meta = MetaOf(a, name);
        if (meta.IsNil) meta = MetaOf(b, name);
        if (!meta.IsNil) return First(Call(meta, [a, b])).IsTruthy;
        string ta = TypeName(a), tb = TypeName(b);
        throw Error(ta == tb ? "attempt to compare two " + ta + " values" : "attempt to compare " + ta + " with " + tb);
    }

    /// <summary>How <c>tostring</c> displays a value: <c>__tostring</c>, else <c>&lt;type&gt;: 0xNNNNNNNN</c>.</summary>
    public string ToDisplay(LuaValue v)
    {
        // `__tostring` is honoured only for tables and userdata, even though strings have a
        // metatable. A number result is accepted and converted to text.
        var meta = MetaOf(v, "__tostring");
        if (!meta.IsNil && (v.Type is LuaType.Table or LuaType.UserData))
        {
            var result = First(Call(meta, [v]));
            if (result.IsString) return result.AsString!;
            if (result.IsNumber) return result.ToString();
            throw Error("'__tostring' must return a string");
        }

        // A string `__name` in the metatable replaces the type name, and builtins print as
        // `builtin:` instead of `function:`.
        string text = v.Type switch
        {
            LuaType.Table or LuaType.UserData =>
                (MetaOf(v, "__name") is { IsString: true } name ? name.AsString! : TypeName(v)) + ": " + Address(ReferenceOf(v)!),
            LuaType.Function => (v.AsFunction is LuaBuiltin ? "builtin: " : "function: ") + Address(v.AsFunction!),
            _ => v.ToString(),
        };
        return text;
    }

    /// <summary>
    /// Returns the table if there is one, otherwise the userdata, giving the object whose identity
    /// Address numbers.
    /// </summary>
    private static object? ReferenceOf(LuaValue v) => v.AsTable as object ?? v.AsUserData;
}
