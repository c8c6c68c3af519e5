using PellaDex.Lua.Runtime;

namespace PellaDex.Lua.Syntax;

/// <summary>
/// Turns a token stream into an executable closure tree, resolving every variable as it
/// goes.
///
/// There is no tree to build and then walk. Each construct is compiled into a delegate
/// that closes over its compiled operands, so running a script is calling delegates:
///
/// <code>
/// Stat   compile one statement; it runs in a <see cref="Frame"/>
/// Expr   compile an expression; it produces exactly one value
/// </code>
///
/// Compiling is where everything name-shaped is done once: a local becomes a slot index,
/// an upvalue a box index, a global a dictionary lookup. Running the closure does
/// none of that again, which is the whole reason this is fast enough.
/// </summary>
internal sealed class Compiler
{
    private const int MaxNesting = 200;

    /// <summary>
    /// Binds tighter than every binary operator except the left side of ^ (14). So -x^2 parses as
    /// -(x^2), while -a*b parses as (-a)*b because * at 11 does not exceed 12.
    /// </summary>
    private const int UnaryPriority = 12;

    private List<Token> _tokens;

    private string _chunk;

    private int _at;

    private int _nesting;

    private int _loops;

    private FunctionScope? _function;

    /// <summary>
    /// The token list must end with a TokenKind.End token. Nothing compares _at with the list's
    /// length; parsing relies on stopping at that token.
    /// </summary>
    public Compiler(List<Token> tokens, string chunk)
    {
        _tokens = tokens;
        _chunk = chunk;
    }

    /// <summary>
    /// Compiles a whole chunk into the main function.
    ///
    /// The main chunk is vararg and takes no parameters, which is what lets scripts run at
    /// the top level and what makes every module behave like a function.
    /// </summary>
    public FunctionProto CompileChunk()
    {
        var main = new FunctionProto("main chunk", _chunk, 0) { IsVararg = true };
        _function = new FunctionScope(null, main);
        main.Body = Block();

        // Block stops at any block-ending token, so a stray end, else, elseif or until at the top
        // level is reported here.
        if (Current.Kind != TokenKind.End)
        {
            throw Error($"'<eof>' expected near {Near(Current)}");
        }

        main.Slots = _function.SlotCount;
        return main;
    }

    private Token Current => _tokens[_at];

    private Token Advance() => _tokens[_at++];

    private bool Check(TokenKind kind) => Current.Kind == kind;

    private bool Accept(TokenKind kind)
    {
        if (Current.Kind != kind)
        {
            return false;
        }

        _at++;
        return true;
    }

    private Token Expect(TokenKind kind, string what)
    {
        if (Current.Kind != kind)
        {
            throw Error($"'{what}' expected near {Near(Current)}");
        }

        return Advance();
    }

    private string ExpectName() => Expect(TokenKind.Name, "<name>").Text;

    private static string Near(Token t)
    {
        return t.Kind switch
        {
            TokenKind.End => "<eof>",
            TokenKind.String => $"'{t.Text}'",
            TokenKind.Name or TokenKind.Integer or TokenKind.Float => $"'{t.Text}'",
            _ => $"'{Symbol(t.Kind)}'",
        };
    }

    private static string Symbol(TokenKind kind)
    {
        // Keyword kinds fall to the default arm, so EndKeyword becomes "end" and While becomes
        // "while".
        return kind switch
        {
            TokenKind.Plus => "+",
            TokenKind.Minus => "-",
            TokenKind.Star => "*",
            TokenKind.Slash => "/",
            TokenKind.DoubleSlash => "//",
            TokenKind.Percent => "%",
            TokenKind.Caret => "^",
            TokenKind.Hash => "#",
            TokenKind.Ampersand => "&",
            TokenKind.Tilde => "~",
            TokenKind.Pipe => "|",
            TokenKind.ShiftLeft => "<<",
            TokenKind.ShiftRight => ">>",
            TokenKind.Equal => "==",
            TokenKind.NotEqual => "~=",
            TokenKind.LessEqual => "<=",
            TokenKind.GreaterEqual => ">=",
            TokenKind.Less => "<",
            TokenKind.Greater => ">",
            TokenKind.Assign => "=",
            TokenKind.OpenParen => "(",
            TokenKind.CloseParen => ")",
            TokenKind.OpenBrace => "{",
            TokenKind.CloseBrace => "}",
            TokenKind.OpenBracket => "[",
            TokenKind.CloseBracket => "]",
            TokenKind.DoubleColon => "::",
            TokenKind.Semicolon => ";",
            TokenKind.Colon => ":",
            TokenKind.Comma => ",",
            TokenKind.Dot => ".",
            TokenKind.Concat => "..",
            TokenKind.Ellipsis => "...",
            _ => kind.ToString().ToLowerInvariant().Replace("keyword", "", StringComparison.Ordinal),
        };
    }

    private LuaException Error(string message, int? line = null)
    {
        // The message carries its own "<chunk>:<line>:" prefix. Without an explicit line it takes
        // the line of the current token.
        return new LuaException($"{_chunk}:{line ?? Current.Line}: {message}") { Placed = true };
    }

    private void Enter()
    {
        // Statement and Expression each count one level. The cap bounds the compiler's own
        // recursion, and a script nested deeper gets a syntax error instead.
        if (++_nesting > MaxNesting)
        {
            throw Error("chunk has too many syntax levels");
        }
    }

    private void Leave() => _nesting--;

    // ------------------------------------------------------------------
    // Statements.
    // ------------------------------------------------------------------

    private bool BlockEnds()
    {
        return Current.Kind is TokenKind.End or TokenKind.EndKeyword or TokenKind.Else or TokenKind.ElseIf or TokenKind.Until;
    }

    /// <summary>Compiles a block that opens its own scope.</summary>
    private Stat Block()
    {
        _function!.OpenBlock();
        var block = Statements();
        _function.CloseBlock();
        return block;
    }

    /// <summary>
    /// Compiles the statements of a block, in whatever scope is open.
    ///
    /// <c>return</c> is only allowed as the last statement of a block, so it is compiled
    /// separately rather than becoming a branch every statement has to pay for.
    /// </summary>
    private Stat Statements()
    {
        var stats = new List<Stat>();

        while (!BlockEnds())
        {
            if (Check(TokenKind.Return))
            {
                stats.Add(Placed(Current.Line, Return()));
                // Return has already checked that the block ends here, so nothing further is read.
                break;
            }

            var statement = Statement();
            if (statement != null)
            {
                stats.Add(statement);
            }
        }

        return Sequence(stats);
    }

    /// <summary>Runs several statements as one, stopping early on break/return.</summary>
    private static Stat Sequence(List<Stat> list)
    {
        // An empty block still needs a statement to run. A single statement is returned as it is,
        // saving a delegate layer.
        if (list.Count == 0)
        {
            return f => Signal.Normal;
        }

        if (list.Count == 1)
        {
            return list[0];
        }

        var all = list.ToArray();
        return f =>
        {
            foreach (var stat in all)
            {
                var signal = stat(f);
                if (signal != Signal.Normal)
                {
                    return signal;
                }
            }

            return Signal.Normal;
        };
    }

    /// <summary>
    /// Gives the statement its line and its share of the instruction budget.
    ///
    /// Errors raised underneath carry this line, and a script that loops forever runs out
    /// of budget here rather than spinning.
    /// </summary>
    private static Stat Placed(int line, Stat inner)
    {
        return f =>
        {
            var state = f.State;
            state.Line = line;
            state.Spend();
            return inner(f);
        };
    }

    // ------------------------------------------------------------------
    // Expressions.
    //
    // A call or a `...` can produce several values, and the one place that keeps them is
    // the last item of a list. That is how `return f()` and `local a, b = f()` keep all
    // their results.
    // ------------------------------------------------------------------

    /// <summary>One value, for everything except the tail of a list.</summary>
    private static ExprInfo Single(Expr e, string? description = null) => new(e, null, description);

    /// <summary>
    /// The single-value view keeps just the first result, via LuaState.First. This is how a call in
    /// the middle of a list, or used as an operand, counts as one value.
    /// </summary>
    private static ExprInfo Multi(MultiExpr m) => new(f => LuaState.First(m(f)), m);

    /// <summary>Every value the last expression of a list produced.</summary>
    private static MultiExpr AllValues(List<ExprInfo> list)
    {
        if (list.Count == 0)
        {
            return f => [];
        }

        var tail = list[^1].Multi;
        if (tail is null)
        {
            var singles = list.Select(e => e.Single).ToArray();
            return singles.Length switch
            {
                1 => f => [singles[0](f)],
                _ => f =>
                {
                    var result = new LuaValue[singles.Length];
                    for (var i = 0; i < singles.Length; i++)
                    {
                        result[i] = singles[i](f);
                    }

                    return result;
                },
            };
        }

        if (list.Count == 1)
        {
            return tail;
        }

        // Everything before the tail contributes exactly one value each (docs/modding/lua.md).
        var head = list.Take(list.Count - 1).Select(e => e.Single).ToArray();
        // Head items are evaluated left to right before the tail. For example, return 1, f() with
        // f returning 2, 3 produces [1, 2, 3].
        return f =>
        {
            var first = new LuaValue[head.Length];
            for (var i = 0; i < head.Length; i++)
            {
                first[i] = head[i](f);
            }

            var rest = tail(f);
            return [.. first, .. rest];
        };
    }

    /// <summary>Values for a multiple assignment, filled out or cut down to exactly <paramref name="n"/>.</summary>
    private static MultiExpr Adjusted(List<ExprInfo> list, int n)
    {
        var all = AllValues(list);
        return f =>
        {
            var values = all(f);
            // When the count already matches, the array from AllValues is returned as it is, not a
            // copy.
            if (values.Length == n)
            {
                return values;
            }

            // Missing values stay default(LuaValue) and extras are dropped. With n = 3 and [a] the
            // result is [a, default, default]; with n = 2 and [a, b, c] it is [a, b].
            var adjusted = new LuaValue[n];
            Array.Copy(values, adjusted, Math.Min(n, values.Length));
            return adjusted;
        };
    }

    private List<ExprInfo> ExpressionList()
    {
        var list = new List<ExprInfo> { Expression() };
        while (Accept(TokenKind.Comma))
        {
            list.Add(Expression());
        }

        return list;
    }

    /// <summary>
    /// Binary operator precedence, as <c>(left, right)</c>.
    ///
    /// Right is below left for the operators that associate to the right (<c>..</c> and
    /// <c>^</c>), which is what makes <c>2^3^2</c> and <c>a..b..c</c> group that way.
    /// </summary>
    private static (int left, int right)? Priority(TokenKind kind)
    {
        return kind switch
        {
            TokenKind.Or => (1, 1),
            TokenKind.And => (2, 2),
            TokenKind.Less or TokenKind.Greater or TokenKind.LessEqual or TokenKind.GreaterEqual or TokenKind.NotEqual or TokenKind.Equal => (3, 3),
            TokenKind.Pipe => (4, 4),
            TokenKind.Tilde => (5, 5),
            TokenKind.Ampersand => (6, 6),
            TokenKind.ShiftLeft or TokenKind.ShiftRight => (7, 7),
            TokenKind.Concat => (9, 8),
            TokenKind.Plus or TokenKind.Minus => (10, 10),
            TokenKind.Star or TokenKind.Slash or TokenKind.DoubleSlash or TokenKind.Percent => (11, 11),
            TokenKind.Caret => (14, 13),
            _ => null,
        };
    }

    private ExprInfo Expression(int limit = 0)
    {
        Enter();
        try
        {
            ExprInfo left;
            var line = Current.Line;
            if (Current.Kind is TokenKind.Not or TokenKind.Minus or TokenKind.Hash or TokenKind.Tilde)
            {
                var op = Advance().Kind;
                left = Unary(op, Expression(UnaryPriority).Single, line);
            }
            else
            {
                left = Simple();
            }

            // The test is strictly greater, so an operator of equal priority stops the inner call
            // and groups to the left. In a-b-c the right operand is parsed with limit 10, the
            // second - (10) is not taken there, and the result is (a-b)-c. For 2^3^2 the inner
            // limit is 13 and ^ enters at 14, giving 2^(3^2).
            while (Priority(Current.Kind) is { } priority && priority.left > limit)
            {
                var at = Current.Line;
                var op = Advance().Kind;
                var right = Expression(priority.right);
                left = Single(Binary(op, left.Single, right.Single, at));
            }

            return left;
        }
        finally
        {
            Leave();
        }
    }

    private static ExprInfo Unary(TokenKind op, Expr operand, int line)
    {
        Expr e = op switch
        {
            TokenKind.Not => f => LuaValue.Of(!operand(f).IsTruthy),
            TokenKind.Minus => f =>
            {
                var v = operand(f);
                // Only the generic path stamps the line; the integer and float cases raise
                // nothing, so they skip it.
                return v.IsInteger ? LuaValue.Of(-v.AsInteger)
                    : v.IsFloat ? LuaValue.Of(-v.AsFloat)
                    : At(f, line).Negate(v);
            },
            TokenKind.Hash => f => At(f, line).Length(operand(f)),
            _ => f => At(f, line).BitNot(operand(f)),
        };

        return Single(e);
    }

    /// <summary>
    /// Where a runtime error comes from: the line of the expression being evaluated now.
    ///
    /// The runtime operations raise without a line; the expression stamps the line it
    /// belongs to before asking for the work to be done.
    /// </summary>
    private static LuaState At(Frame f, int line)
    {
        f.State.Line = line;
        return f.State;
    }

    private static Expr Binary(TokenKind op, Expr l, Expr r, int line)
    {
        // And/Or short-circuit: the right side is only evaluated when it is needed.
        if (op == TokenKind.And)
        {
            return f =>
            {
                var left = l(f);
                return left.IsTruthy ? r(f) : left;
            };
        }

        if (op == TokenKind.Or)
        {
            return f =>
            {
                var left = l(f);
                return left.IsTruthy ? left : r(f);
            };
        }

        // Number/number and string/string are decided here, once. Anything else goes to
        // the one generic implementation in LuaState.
        switch (op)
        {
            case TokenKind.Equal:
                return f => LuaValue.Of(f.State.AreEqual(l(f), r(f)));
            case TokenKind.NotEqual:
                return f => LuaValue.Of(!f.State.AreEqual(l(f), r(f)));
            case TokenKind.Less:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    return LuaValue.Of(a.IsInteger && b.IsInteger ? a.AsInteger < b.AsInteger : At(f, line).LessThan(a, b));
                };
            case TokenKind.LessEqual:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    return LuaValue.Of(a.IsInteger && b.IsInteger ? a.AsInteger <= b.AsInteger : At(f, line).LessOrEqual(a, b));
                };
            case TokenKind.Greater:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    // Swapping the operands lets > reuse LessThan and >= reuse LessOrEqual. Both
                    // sides are still evaluated left first.
                    return LuaValue.Of(a.IsInteger && b.IsInteger ? a.AsInteger > b.AsInteger : At(f, line).LessThan(b, a));
                };
            case TokenKind.GreaterEqual:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    return LuaValue.Of(a.IsInteger && b.IsInteger ? a.AsInteger >= b.AsInteger : At(f, line).LessOrEqual(b, a));
                };
            case TokenKind.Concat:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    return a.IsString && b.IsString ? LuaValue.Of(a.AsString + b.AsString) : At(f, line).Concat(a, b);
                };
            case TokenKind.Plus:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    if (a.IsInteger && b.IsInteger)
                    {
                        return LuaValue.Of(a.AsInteger + b.AsInteger);
                    }

                    // Mixed operands such as 1 + 2.0 take the generic Arithmetic path.
                    return a.IsFloat && b.IsFloat ? LuaValue.Of(a.AsFloat + b.AsFloat) : At(f, line).Arithmetic(LuaState.Arith.Add, a, b);
                };
            case TokenKind.Minus:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    if (a.IsInteger && b.IsInteger)
                    {
                        return LuaValue.Of(a.AsInteger - b.AsInteger);
                    }

                    return a.IsFloat && b.IsFloat ? LuaValue.Of(a.AsFloat - b.AsFloat) : At(f, line).Arithmetic(LuaState.Arith.Sub, a, b);
                };
            case TokenKind.Star:
                return f =>
                {
                    var a = l(f);
                    var b = r(f);
                    if (a.IsInteger && b.IsInteger)
                    {
                        return LuaValue.Of(a.AsInteger * b.AsInteger);
                    }

                    return a.IsFloat && b.IsFloat ? LuaValue.Of(a.AsFloat * b.AsFloat) : At(f, line).Arithmetic(LuaState.Arith.Mul, a, b);
                };
        }

        var arith = op switch
        {
            TokenKind.Slash => LuaState.Arith.Div,
            TokenKind.DoubleSlash => LuaState.Arith.IDiv,
            TokenKind.Percent => LuaState.Arith.Mod,
            TokenKind.Caret => LuaState.Arith.Pow,
            TokenKind.Ampersand => LuaState.Arith.BAnd,
            TokenKind.Pipe => LuaState.Arith.BOr,
            TokenKind.Tilde => LuaState.Arith.BXor,
            TokenKind.ShiftLeft => LuaState.Arith.Shl,
            _ => LuaState.Arith.Shr,
        };

        return f => At(f, line).Arithmetic(arith, l(f), r(f));
    }

    private ExprInfo Simple()
    {
        var token = Current;
        switch (token.Kind)
        {
            case TokenKind.Integer:
                Advance();
                var integer = LuaValue.Of(token.Integer);
                return Single(f => integer);
            case TokenKind.Float:
                Advance();
                var number = LuaValue.Of(token.Float);
                return Single(f => number);
            case TokenKind.String:
                Advance();
                var text = LuaValue.Of(token.Text);
                return Single(f => text);
            case TokenKind.Nil:
                Advance();
                return Single(f => LuaValue.Nil);
            case TokenKind.True:
                Advance();
                return Single(f => LuaValue.True);
            case TokenKind.False:
                Advance();
                return Single(f => LuaValue.False);
            case TokenKind.Ellipsis:
                Advance();
                // Checked against the function being compiled; the main chunk is always vararg.
                if (!_function!.Proto.IsVararg)
                {
                    throw Error("cannot use '...' outside a vararg function", token.Line);
                }

                return Multi(f => f.Varargs);
            case TokenKind.OpenBrace:
                return Single(TableConstructor());
            case TokenKind.Function:
                Advance();
                return FunctionBody("anonymous", method: false, token.Line);
            default:
                return Suffixed().expression;
        }
    }

    /// <summary>
    /// A primary expression followed by any number of field accesses, indexes and calls.
    ///
    /// The second item is the assignment target when the expression is a plain field or
    /// index - it compiles both ways, which is what lets an assignment reuse the same
    /// parsing as a read.
    /// </summary>
    private (ExprInfo expression, Target? target) Suffixed()
    {
        ExprInfo expression;
        Target? target = null;

        if (Check(TokenKind.Name))
        {
            var name = Advance().Text;
            var (kind, index) = _function!.Resolve(name);
            target = new Target(kind, index, name);
            var where = kind switch
            {
                VarKind.Local => $"local '{name}'",
                VarKind.Upvalue => $"upvalue '{name}'",
                _ => $"global '{name}'",
            };
            expression = Single(Variable(kind, index, name), where);
        }
        else if (Accept(TokenKind.OpenParen))
        {
            // Parentheses always yield one value and drop the description. (f()) is therefore not
            // a multi-value call for AllValues, and since no target is set, a bare (a) = 1 is
            // rejected.
            expression = Single(Expression().Single);
            Expect(TokenKind.CloseParen, ")");
        }
        else
        {
            throw Error($"unexpected symbol near {Near(Current)}");
        }

        while (true)
        {
            var line = Current.Line;

            switch (Current.Kind)
            {
                case TokenKind.Dot:
                {
                    Advance();
                    var field = ExpectName();
                    var table = expression.Single;
                    var key = LuaValue.Of(field);
                    // For a field target, Kind and Index are placeholders; Assigner, Place and
                    // Read all look at Table first.
                    target = new Target(VarKind.Global, 0, field, table, f => key);
                    expression = Single(f => At(f, line).Index(table(f), key), $"field '{field}'");
                    break;
                }

                case TokenKind.OpenBracket:
                {
                    Advance();
                    var table = expression.Single;
                    var key = Expression().Single;
                    Expect(TokenKind.CloseBracket, "]");
                    // The line is refreshed here rather than relying on the table read to
                    // set it: if the table is bad, the error has to point at this
                    // subscript and not at whatever statement came before it.
                    target = new Target(VarKind.Global, 0, "?", table, key);
                    expression = Single(f => At(f, line).Index(table(f), key(f)));
                    break;
                }

                case TokenKind.Colon:
                {
                    Advance();
                    var name = ExpectName();
                    var self = expression.Single;
                    // Evaluated once, on the value: the receiver is read a single time and
                    // passed as the first argument.
                    var key = LuaValue.Of(name);
                    var args = Arguments();
                    target = null;
                    expression = Multi(f =>
                    {
                        var value = self(f);
                        var method = At(f, line).Index(value, key);
                        // The method is looked up before the arguments are evaluated, and the
                        // receiver goes in front of them: obj:m(1, 2) calls m with (obj, 1, 2).
                        var actual = args(f);
                        var callArgs = new LuaValue[1 + actual.Length];
                        var o = 0;
                        callArgs[o] = value;
                        o++;
                        actual.CopyTo(callArgs.AsSpan(o, actual.Length));
                        o += actual.Length;
                        return Call(f, line, method, callArgs, $"method '{name}'");
                    });
                    break;
                }

                // A string literal or a table constructor right after an expression is also a call
                // argument, so f "x" and f{...} are calls just like f("x").
                case TokenKind.OpenParen:
                case TokenKind.String:
                case TokenKind.OpenBrace:
                {
                    var callee = expression.Single;
                    // Only names and fields carry a description. The result of a call or an index
                    // has none, so a failing f()() reports no name.
                    var description = expression.Description;
                    var args = Arguments();
                    target = null;
                    expression = Multi(
                        f =>
                        {
                            var function = callee(f);
                            return Call(f, line, function, args(f), description);
                        });
                    break;
                }

                default:
                    return (expression, target);
            }
        }
    }

    /// <summary>Calls a function value, turning a non-function into a positioned error.</summary>
    private static LuaValue[] Call(Frame f, int line, LuaValue function, LuaValue[] args, string? description)
    {
        var state = At(f, line);
        if (function.AsFunction is null && state.MetaOf(function, "__call").IsNil)
        {
            throw state.Error($"attempt to call a {LuaState.TypeName(function)} value{(description == null ? "" : $" ({description})")}");
        }

        var result = state.Call(function, args);

        // The callee may have moved the position of this script (it usually has: its own
        // calls overwrite it many times). Anything still to happen at this statement - an
        // assignment into a table if this is its right-hand side, for instance - has to
        // be attributed to this line, not wherever the callee finished.
        state.Line = line;
        return result;
    }

    /// <summary><c>f(args)</c>, <c>f "literal"</c> or <c>f {table}</c> (docs/modding/lua.md).</summary>
    private MultiExpr Arguments()
    {
        if (Check(TokenKind.String))
        {
            var text = LuaValue.Of(Advance().Text);
            return f => [text];
        }

        if (Check(TokenKind.OpenBrace))
        {
            var table = TableConstructor();
            return f => [table(f)];
        }

        Expect(TokenKind.OpenParen, "(");
        var list = Check(TokenKind.CloseParen) ? new List<ExprInfo>() : ExpressionList();
        Expect(TokenKind.CloseParen, ")");
        return AllValues(list);
    }

    /// <summary>
    /// <c>{ k = v, [expr] = v, v, v }</c>. Positional fields count up from 1; the last
    /// positional field, if it is a call or <c>...</c>, contributes all of its values.
    /// </summary>
    private Expr TableConstructor()
    {
        Expect(TokenKind.OpenBrace, "{");
        var fields = new List<(Expr? key, ExprInfo value)>();

        while (!Check(TokenKind.CloseBrace))
        {
            if (Accept(TokenKind.OpenBracket))
            {
                var key = Expression().Single;
                Expect(TokenKind.CloseBracket, "]");
                Expect(TokenKind.Assign, "=");
                fields.Add((key, Expression()));
            }
            else if (Check(TokenKind.Name) && _at + 1 < _tokens.Count && _tokens[_at + 1].Kind == TokenKind.Assign)
            {
                // `name =` has to be told apart from a positional field that happens to
                // hold an assignment-shaped expression, which is an error anyway.
                var name = LuaValue.Of(Advance().Text);
                Advance();
                fields.Add((f => name, Expression()));
            }
            else
            {
                fields.Add((null, Expression()));
            }

            if (!Accept(TokenKind.Comma) && !Accept(TokenKind.Semicolon))
            {
                break;
            }
        }

        Expect(TokenKind.CloseBrace, "}");
        var all = fields.ToArray();

        // Expansion needs the field to be both the last positional field and the very last field.
        // {x = 1, f()} takes every result of f, while {f(), x = 1} keeps only the first. Fields
        // are evaluated in source order, keyed and positional mixed.
        var lastPositional = Array.FindLastIndex(all, x => x.key is null);

        return f =>
        {
            var table = new LuaTable();
            long next = 1;

            for (var i = 0; i < all.Length; i++)
            {
                var (key, value) = all[i];
                if (key is not null)
                {
                    f.State.SetIndex(LuaValue.Of(table), key(f), value.Single(f));
                    continue;
                }

                // Only the last positional field may expand into several values; anywhere
                // else one value per expression is the rule.
                if (i == lastPositional && i == all.Length - 1 && value.Multi is { } multi)
                {
                    foreach (var v in multi(f))
                    {
                        table.Set(next++, v);
                    }
                }
                else
                {
                    table.Set(next++, value.Single(f));
                }
            }

            return LuaValue.Of(table);
        };
    }

    /// <summary>The body shared by <c>function</c> statements and expressions.</summary>
    private ExprInfo FunctionBody(string name, bool method, int line)
    {
        var proto = new FunctionProto(name, _chunk, line);
        var outer = _function!;
        var loops = _loops;
        _function = new FunctionScope(outer, proto);
        // A break inside a nested function must not count the enclosing function's loops. The
        // count is restored once the body is compiled.
        _loops = 0;

        if (method)
        {
            _function.Declare("self");
        }

        Expect(TokenKind.OpenParen, "(");
        if (!Check(TokenKind.CloseParen))
        {
            do
            {
                // ... ends the parameter list; anything after it fails the ')' check below.
                if (Accept(TokenKind.Ellipsis))
                {
                    proto.IsVararg = true;
                    break;
                }

                _function.Declare(ExpectName());
            }
            while (Accept(TokenKind.Comma));
        }

        Expect(TokenKind.CloseParen, ")");
        // Counted after the parameter list, so for a method self is included: function t:m(a, b)
        // has 3 parameters. A trailing ... adds no slot.
        proto.Parameters = _function.SlotCount;

        proto.Body = Block();

        Expect(TokenKind.EndKeyword, "end");
        proto.Slots = _function.SlotCount;

        _function = outer;
        _loops = loops;

        var captures = proto.Upvalues;
        return Single(f =>
        {
            // Captures are resolved when the function expression runs, not when it is compiled.
            // Each evaluation makes a new closure whose boxes are the enclosing frame's current
            // local boxes or the enclosing closure's upvalues, so later writes on either side are
            // shared.
            var upvalues = new Box[captures.Count];
            for (var i = 0; i < upvalues.Length; i++)
            {
                var (local, from) = captures[i];
                upvalues[i] = local ? f.Locals[from] : f.Up[from];
            }

            return LuaValue.Of(new LuaClosure(proto, upvalues));
        });
    }

    // ------------------------------------------------------------------
    // Statements.
    // ------------------------------------------------------------------

    private Stat? Statement()
    {
        var line = Current.Line;
        Enter();
        try
        {
            switch (Current.Kind)
            {
                case TokenKind.Semicolon:
                    Advance();
                    return null;
                case TokenKind.If:
                    return Placed(line, If());
                case TokenKind.While:
                    return Placed(line, While());
                case TokenKind.Do:
                    // Not wrapped in Placed: each statement inside places itself, and an empty do
                    // block spends no budget.
                    Advance();
                    var body = Block();
                    Expect(TokenKind.EndKeyword, "end");
                    return body;
                case TokenKind.For:
                    return Placed(line, For());
                case TokenKind.Repeat:
                    return Placed(line, Repeat());
                case TokenKind.Function:
                    return Placed(line, FunctionStatement());
                case TokenKind.Local:
                    Advance();
                    return Placed(line, Accept(TokenKind.Function) ? LocalFunction() : Local());
                case TokenKind.Break:
                    Advance();
                    if (_loops == 0)
                    {
                        throw Error("break outside a loop", line);
                    }

                    // Not placed either: a break takes no budget and leaves the current line
                    // unchanged.
                    return f => Signal.Break;
                case TokenKind.Goto:
                case TokenKind.DoubleColon:
                    throw Error("goto and labels are not supported (docs/modding/lua.md)", line);
                default:
                    return Placed(line, ExpressionStatement());
            }
        }
        finally
        {
            Leave();
        }
    }

    private Stat Return()
    {
        Advance();
        var list = BlockEnds() || Check(TokenKind.Semicolon) ? new List<ExprInfo>() : ExpressionList();
        Accept(TokenKind.Semicolon);

        // Only a semicolon may follow the values; return followed by any other statement is an
        // error.
        if (!BlockEnds())
        {
            throw Error($"'end' expected near {Near(Current)}");
        }

        var values = AllValues(list);
        return f =>
        {
            f.Returned = values(f);
            return Signal.Return;
        };
    }

    private Stat If()
    {
        var branches = new List<(Expr condition, Stat body)>();

        do
        {
            // Consumes the if on the first pass and each elseif after it.
            Advance();
            var condition = Expression().Single;
            Expect(TokenKind.Then, "then");
            branches.Add((condition, Block()));
        }
        while (Check(TokenKind.ElseIf));

        var otherwise = Accept(TokenKind.Else) ? Block() : null;
        Expect(TokenKind.EndKeyword, "end");

        var all = branches.ToArray();
        return f =>
        {
            foreach (var (condition, body) in all)
            {
                if (condition(f).IsTruthy)
                {
                    return body(f);
                }
            }

            return otherwise?.Invoke(f) ?? Signal.Normal;
        };
    }

    private Stat While()
    {
        Advance();
        var condition = Expression().Single;
        Expect(TokenKind.Do, "do");
        var body = LoopBody(Block);
        Expect(TokenKind.EndKeyword, "end");

        return f =>
        {
            while (condition(f).IsTruthy)
            {
                // Spent per iteration as well as per statement. An empty body compiles to a
                // Sequence with no Placed wrapper, so without this a loop like while true do end
                // would never use up the budget.
                f.State.Spend();
                var signal = body(f);
                if (signal == Signal.Break)
                {
                    break;
                }

                if (signal == Signal.Return)
                {
                    return signal;
                }
            }

            return Signal.Normal;
        };
    }

    private Stat Repeat()
    {
        Advance();
        // Unlike `while`, the body and the condition share one scope: the condition can
        // see locals declared inside the body.
        _function!.OpenBlock();
        var body = LoopBody(Statements);
        Expect(TokenKind.Until, "until");
        var condition = Expression().Single;
        _function.CloseBlock();

        return f =>
        {
            while (true)
            {
                // Same reason as in While: an empty body spends nothing of its own.
                f.State.Spend();
                var signal = body(f);
                if (signal == Signal.Break)
                {
                    break;
                }

                if (signal == Signal.Return)
                {
                    return signal;
                }

                // Checked after the body and inside the body's scope. A break leaves the loop
                // without evaluating it.
                if (condition(f).IsTruthy)
                {
                    break;
                }
            }

            return Signal.Normal;
        };
    }

    private Stat LoopBody(Func<Stat> body)
    {
        _loops++;
        try
        {
            return body();
        }
        finally
        {
            _loops--;
        }
    }

    private Stat For()
    {
        Advance();
        var first = ExpectName();

        if (Check(TokenKind.Assign))
        {
            return NumericFor(first);
        }

        return GenericFor(first);
    }

    private Stat NumericFor(string name)
    {
        Advance();
        // start, limit and step are compiled before the loop variable is declared, so they see any
        // outer variable of the same name. They are evaluated once, in that order, when the loop
        // starts.
        var start = Expression().Single;
        Expect(TokenKind.Comma, ",");
        var limit = Expression().Single;
        var step = Accept(TokenKind.Comma) ? Expression().Single : null;
        Expect(TokenKind.Do, "do");

        _function!.OpenBlock();
        var slot = _function.Declare(name);
        var body = LoopBody(Block);
        _function.CloseBlock();
        Expect(TokenKind.EndKeyword, "end");

        // Without a step the loop counts by the integer 1.
        return f => ForLoop.Numeric(f, start(f), limit(f), step is null ? LuaValue.Of(1L) : step(f), slot, body);
    }

    private Stat GenericFor(string first)
    {
        var names = new List<string> { first };
        while (Accept(TokenKind.Comma))
        {
            names.Add(ExpectName());
        }

        Expect(TokenKind.In, "in");
        // `for k, v in f do` is three expressions deep at most; the rest are dropped.
        var iterator = Adjusted(ExpressionList(), 3);
        Expect(TokenKind.Do, "do");

        _function!.OpenBlock();
        // Same order as the numeric loop: the iterator expressions cannot see the loop's own
        // names.
        var slots = names.Select(_function.Declare).ToArray();
        var body = LoopBody(Block);
        _function.CloseBlock();
        Expect(TokenKind.EndKeyword, "end");

        return f => ForLoop.Generic(f, iterator(f), slots, body);
    }

    private Stat FunctionStatement()
    {
        var line = Advance().Line;
        var name = ExpectName();

        var (kind, index) = _function!.Resolve(name);
        var target = new Target(kind, index, name);
        var display = name;

        // function a.b.c(...) / function a:b(...)
        var method = false;
        while (Check(TokenKind.Dot) || Check(TokenKind.Colon))
        {
            method = Advance().Kind == TokenKind.Colon;
            var key = ExpectName();
            // Each dot turns the path so far into a table read, so function a.b.c() reads a.b and
            // assigns its field c.
            var table = Read(target);
            target = new Target(VarKind.Global, 0, key, table, f => LuaValue.Of(key));
            display += (method ? ":" : ".") + key;
            if (method)
            {
                // A colon ends the path. Anything further, such as a:b.c, is left for the '('
                // check in FunctionBody to reject.
                break;
            }
        }

        var function = FunctionBody(display, method, line).Single;
        var assign = Assigner(target);
        return f =>
        {
            assign(f, function(f));
            return Signal.Normal;
        };
    }

    private Stat LocalFunction()
    {
        var line = Current.Line;
        var name = ExpectName();
        // Declared before the body is compiled, so the body can name itself.
        var slot = _function!.Declare(name);
        var function = FunctionBody(name, method: false, line).Single;

        return f =>
        {
            // The box goes into the slot before the closure is built. The closure therefore
            // captures this very box, and a recursive call through the name finds the function
            // once the next line sets the value.
            var box = new Box(LuaValue.Nil);
            f.Locals[slot] = box;
            box.Value = function(f);
            return Signal.Normal;
        };
    }

    private Stat Local()
    {
        var names = new List<string>();
        do
        {
            names.Add(ExpectName());
            // Only the `const` attribute is accepted; any other is rejected rather than
            // treating `<attribute>` as a name.
            if (Accept(TokenKind.Less))
            {
                var attribute = ExpectName();
                if (attribute != "const")
                {
                    throw Error($"unknown or unsupported attribute '{attribute}'");
                }

                Expect(TokenKind.Greater, ">");
            }
        }
        while (Accept(TokenKind.Comma));

        var values = Accept(TokenKind.Assign) ? ExpressionList() : [];
        // Names are declared only after the values are compiled, so in local x = x the right-hand
        // x still resolves to whatever x was outside.
        var slots = names.Select(_function!.Declare).ToArray();

        if (slots.Length == 1 && values.Count <= 1)
        {
            var slot = slots[0];
            // A single name takes only the first value of a call. With no values the local starts
            // as nil.
            var value = values.Count == 1 ? values[0].Single : f => LuaValue.Nil;
            return f =>
            {
                // A fresh box on every execution rather than a write into the old one. A closure
                // made earlier, say in a previous loop iteration, keeps the box it captured and is
                // not changed by this declaration.
                f.Locals[slot] = new Box(value(f));
                return Signal.Normal;
            };
        }

        var all = Adjusted(values, slots.Length);
        return f =>
        {
            var results = all(f);
            for (var i = 0; i < slots.Length; i++)
            {
                f.Locals[slots[i]] = new Box(results[i]);
            }

            return Signal.Normal;
        };
    }

    /// <summary>
    /// An expression statement. Only calls are statements (docs/modding/lua.md): anything
    /// else is almost certainly a mistake, and Lua rejects it the same way.
    /// </summary>
    private Stat ExpressionStatement()
    {
        var (expression, target) = Suffixed();

        // A comma here starts a multiple assignment, so it leads to Assignment just as '=' does.
        if (Check(TokenKind.Assign) || Check(TokenKind.Comma))
        {
            if (target is null)
            {
                throw Error($"syntax error near {Near(Current)}");
            }

            return Assignment(target);
        }

        // Only a call yields a MultiExpr here. A bare name, field, index or parenthesised
        // expression has none and is rejected.
        var call = expression.Multi;
        if (call is null)
        {
            throw Error($"syntax error near {Near(Current)}");
        }

        return f =>
        {
            call(f);
            return Signal.Normal;
        };
    }

    private Stat Assignment(Target first)
    {
        var targets = new List<Target> { first };
        while (Accept(TokenKind.Comma))
        {
            // Every later target must itself be a name, a field or an index.
            var next = Suffixed().target ?? throw Error($"syntax error near {Near(Current)}");
            targets.Add(next);
        }

        Expect(TokenKind.Assign, "=");
        var values = ExpressionList();

        // In this path the value is evaluated before a table target's table and key, which
        // Assigner reads afterwards. The multiple-target path below evaluates every table and key
        // first.
        if (targets.Count == 1 && values.Count == 1)
        {
            var assign = Assigner(targets[0]);
            var value = values[0].Single;
            return f =>
            {
                assign(f, value(f));
                return Signal.Normal;
            };
        }

        // Reads are all done before any write, so `a, b = b, a` swaps rather than copying.
        var places = targets.Select(Place).ToArray();
        var all = Adjusted(values, targets.Count);

        return f =>
        {
            // Every place is evaluated left to right before any value.
            var assigners = new Action<LuaValue>[places.Length];
            for (var i = 0; i < places.Length; i++)
            {
                assigners[i] = places[i](f);
            }

            var results = all(f);
            // Writes happen left to right, after every value has been computed.
            for (var i = 0; i < assigners.Length; i++)
            {
                assigners[i](results[i]);
            }

            return Signal.Normal;
        };
    }

    /// <summary>
    /// Everything a place needs evaluated up front, then returned as a write.
    ///
    /// For a table field the table and key are values, evaluated exactly once - so
    /// <c>t[i], i = 1, 2</c> writes into the <c>t</c> that was passed in, not wherever
    /// <c>i</c> points after the write.
    /// </summary>
    private static Func<Frame, Action<LuaValue>> Place(Target target)
    {
        if (target.Table is { } table)
        {
            var key = target.Key!;
            return f =>
            {
                var t = table(f);
                var k = key(f);
                return v => f.State.SetIndex(t, k, v);
            };
        }

        // A plain variable has nothing to evaluate up front.
        var assign = Assigner(target);
        return f => v => assign(f, v);
    }

    private static Action<Frame, LuaValue> Assigner(Target target)
    {
        if (target.Table is { } table)
        {
            return (f, v) => f.State.SetIndex(table(f), target.Key!(f), v);
        }

        return target.Kind switch
        {
            VarKind.Local => (f, v) => f.Locals[target.Index].Value = v,
            VarKind.Upvalue => (f, v) => f.Up[target.Index].Value = v,
            _ => (f, v) => f.State.Globals.Set(target.Name, v),
        };
    }

    private static Expr Read(Target target)
    {
        if (target.Table is null)
        {
            return Variable(target.Kind, target.Index, target.Name);
        }

        var table = target.Table!;
        var key = target.Key!;
        return f => f.State.Index(table(f), key(f));
    }

    /// <summary>A name, already resolved to the slot it reads from.</summary>
    private static Expr Variable(VarKind kind, int index, string name)
    {
        // Globals are looked up by name on every read. Locals and upvalues go through the Box, so
        // a closure and its enclosing frame see each other's writes.
        return kind switch
        {
            VarKind.Local => f => f.Locals[index].Value,
            VarKind.Upvalue => f => f.Up[index].Value,
            _ => f => f.State.Globals.Get(name),
        };
    }

    private sealed record ExprInfo(Expr Single, MultiExpr? Multi = null, string? Description = null);

    /// <summary>
    /// Where an assignment lands: a variable the compiler resolved, or a table entry
    /// (docs/modding/lua.md).
    /// </summary>
    private sealed record Target(VarKind Kind, int Index, string Name, Expr? Table = null, Expr? Key = null);
}
