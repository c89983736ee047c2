// Stand-in for the AutoLISP interpreter inside a CAD program: only what the jobs send.
// The project's RotSendWithResult wrapper needs progn setq if quote lambda load open close
// princ strcat vl-catch-all-apply vl-catch-all-error-p vl-catch-all-error-message
// vl-file-delete; user code gets integer and real + - * /, strcat and getstring (the next line
// of the command line); any other function is the error
// "no function definition: NAME". Symbols are bound dynamically, as in AutoLISP. Files are
// read and written in the ANSI code page of the current culture, as the project writes them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadStub
{
    public class Symbol
    {
        public readonly string Name;

        public Symbol(string name)
        {
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Lisp
    {
        public static Encoding Ansi
        {
            get { return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage); }
        }

        private readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        public Lisp(Func<string> readLine)
        {
            globals["T"] = new Symbol("T");
            globals["PROGN"] = new Func<List<object>, object>(args => args.LastOrDefault());
            // The path is read exactly as given, without the support-path search or the added .lsp
            // extension of AutoLISP's load, and any further argument is ignored.
            globals["LOAD"] = new Func<List<object>, object>(args => Run(File.ReadAllText((string)args[0], Ansi)));
            // Any mode other than "a" gives a writer that empties the file, so "r" cannot read
            // here, unlike AutoLISP, where "r" opens for reading; a file that cannot be opened
            // throws instead of giving nil.
            globals["OPEN"] = new Func<List<object>, object>(args => new StreamWriter((string)args[0], ((string)args[1]).ToLower() == "a", Ansi));
            globals["CLOSE"] = new Func<List<object>, object>(args => { ((TextWriter)args[0]).Dispose(); return null; });
            globals["PRINC"] = new Func<List<object>, object>(Princ);
            globals["VL-FILE-DELETE"] = new Func<List<object>, object>(args =>
            {
                if (!File.Exists((string)args[0])) return null;
                File.Delete((string)args[0]);
                return globals["T"];
            });
            // The prompt argument is ignored and nothing is shown, unlike AutoLISP's getstring,
            // which displays its prompt.
            globals["GETSTRING"] = new Func<List<object>, object>(args => readLine());
            globals["STRCAT"] = new Func<List<object>, object>(args => string.Concat(args.Select(Str)));
            globals["VL-CATCH-ALL-APPLY"] = new Func<List<object>, object>(CatchAllApply);
            globals["VL-CATCH-ALL-ERROR-P"] = new Func<List<object>, object>(args => args[0] is Exception ? globals["T"] : null);
            globals["VL-CATCH-ALL-ERROR-MESSAGE"] = new Func<List<object>, object>(args => ((Exception)args[0]).Message);
            foreach (string op in new[] { "+", "-", "*", "/" })
                globals[op] = new Func<List<object>, object>(args => Arithmetic(op, args));
        }

        // Evaluates every expression of the text in turn and gives the last value.
        public object Run(string text)
        {
            object value = null;
            int pos = 0;
            while (SkipSpace(text, ref pos))
                value = Eval(Read(text, ref pos));
            return value;
        }

        private static bool SkipSpace(string text, ref int pos)
        {
            while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == ';'))
            {
                if (text[pos] == ';')
                    while (pos < text.Length && text[pos] != '\n') pos++;
                else
                    pos++;
            }
            return pos < text.Length;
        }

        private static object Read(string text, ref int pos)
        {
            if (!SkipSpace(text, ref pos)) throw new Exception("malformed list on input");
            char c = text[pos];
            if (c == ')') throw new Exception("extra right paren on input");
            if (c == '\'')
            {
                pos++;
                return new List<object> { new Symbol("QUOTE"), Read(text, ref pos) };
            }
            if (c == '(')
            {
                pos++;
                var list = new List<object>();
                while (SkipSpace(text, ref pos) && text[pos] != ')')
                    list.Add(Read(text, ref pos));
                if (pos++ >= text.Length) throw new Exception("malformed list on input");
                return list.Count == 0 ? null : list;
            }
            if (c == '"')
            {
                var str = new StringBuilder();
                for (pos++; pos < text.Length && text[pos] != '"'; pos++)
                {
                    // Only \n, \t and \r are translated; AutoLISP's \e and octal escapes such as
                    // \101 come out here as the characters after the backslash.
                    if (text[pos] == '\\' && ++pos < text.Length)
                        str.Append(text[pos] == 'n' ? '\n' : text[pos] == 't' ? '\t' : text[pos] == 'r' ? '\r' : text[pos]);
                    else
                        str.Append(text[pos]);
                }
                if (pos++ >= text.Length) throw new Exception("malformed string on input");
                return str.ToString();
            }
            int start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && "()\";".IndexOf(text[pos]) < 0) pos++;
            string token = text.Substring(start, pos - start);
            int integer;
            double real;
            if (char.IsDigit(token[token.Length - 1]))
            {
                if (int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer)) return integer;
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
            }
            return token.ToUpperInvariant() == "NIL" ? null : new Symbol(token.ToUpperInvariant());
        }

        private object Eval(object form)
        {
            var symbol = form as Symbol;
            if (symbol != null) return Value(symbol.Name);
            var list = form as List<object>;
            if (list == null) return form;
            var head = list[0] as Symbol;
            switch (head == null ? null : head.Name)
            {
                case "QUOTE":
                    return list[1];
                case "LAMBDA":
                    return list;
                case "IF":
                    return Eval(Eval(list[1]) != null ? list[2] : list.ElementAtOrDefault(3));
                case "SETQ":
                    object value = null;
                    for (int i = 1; i + 1 < list.Count; i += 2)
                        globals[((Symbol)list[i]).Name] = value = Eval(list[i + 1]);
                    return value;
            }
            object function = Function(head ?? Eval(list[0]));
            return Apply(function, list.Skip(1).Select(Eval).ToList());
        }

        private object Value(string name)
        {
            object value;
            return globals.TryGetValue(name, out value) ? value : null;
        }

        private object Function(object function)
        {
            var symbol = function as Symbol;
            if (symbol == null) return function;
            object value = Value(symbol.Name);
            if (value == null) throw new Exception("no function definition: " + symbol.Name);
            return value;
        }

        private object Apply(object function, List<object> args)
        {
            var builtin = function as Func<List<object>, object>;
            if (builtin != null) return builtin(args);
            var lambda = function as List<object>;
            if (lambda == null || !(lambda[0] is Symbol) || ((Symbol)lambda[0]).Name != "LAMBDA")
                throw new Exception("bad function: " + Print(function));
            // Every element of the argument list is taken as a parameter, so the "/" that starts
            // local variables in an AutoLISP lambda is bound as a parameter here and counts toward
            // the arguments.
            var names = ((lambda[1] as List<object>) ?? new List<object>()).Select(p => ((Symbol)p).Name).ToList();
            if (args.Count < names.Count) throw new Exception("too few arguments");
            if (args.Count > names.Count) throw new Exception("too many arguments");
            var saved = names.Select(Value).ToList();
            try
            {
                for (int i = 0; i < names.Count; i++) globals[names[i]] = args[i];
                object value = null;
                foreach (object form in lambda.Skip(2)) value = Eval(form);
                return value;
            }
            finally
            {
                for (int i = 0; i < names.Count; i++) globals[names[i]] = saved[i];
            }
        }

        private object CatchAllApply(List<object> args)
        {
            try
            {
                return Apply(Function(args[0]), (args.ElementAtOrDefault(1) as List<object>) ?? new List<object>());
            }
            catch (Exception error)
            {
                return error;
            }
        }

        private static object Princ(List<object> args)
        {
            if (args.Count == 0) return "";
            // Output is written only when a file is given; with one argument AutoLISP prints to
            // the command line, while here nothing is written.
            if (args.Count > 1) ((TextWriter)args[1]).Write(Print(args[0]));
            return args[0];
        }

        private static string Print(object value)
        {
            if (value == null) return "nil";
            if (value is double)
            {
                string text = ((double)value).ToString("G6", CultureInfo.InvariantCulture);
                return text.IndexOfAny(new[] { '.', 'E' }) < 0 ? text + ".0" : text;
            }
            var list = value as List<object>;
            if (list != null) return "(" + string.Join(" ", list.Select(Print)) + ")";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Str(object value)
        {
            if (value is string) return (string)value;
            throw new Exception("bad argument type: stringp " + Print(value));
        }

        private static object Arithmetic(string op, List<object> args)
        {
            foreach (object arg in args)
                if (!(arg is int || arg is double)) throw new Exception("bad argument type: numberp: " + Print(arg));
            if (args.Count == 0) return 0;
            object result = args.Count == 1 && op == "-" ? Operate(op, 0, args[0]) : args[0];
            foreach (object arg in args.Skip(1)) result = Operate(op, result, arg);
            return result;
        }

        private static object Operate(string op, object left, object right)
        {
            if (op == "/" && Convert.ToDouble(right) == 0) throw new Exception("divide by zero");
            if (left is int && right is int)
            {
                int a = (int)left, b = (int)right;
                return op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : a / b;
            }
            double x = Convert.ToDouble(left), y = Convert.ToDouble(right);
            return op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : x / y;
        }
    }
}
