/*
 * Runs one typed line by splitting it into whitespace-separated words, remembering where each word
 * starts, and choosing an action from the first word. The actions that touch the game (key, call,
 * click, tap, drag) leave the switch by break, so each is followed by a shared tenth of a second
 * of frames; quit, show, wait, bad keys and unknown commands return earlier. A missing word, an
 * unparsable number or an off-board square prints the usage text. Tap and drag name squares as
 * column x (0 to 8) and row y (0 to 9). They drive the board by sending the UI's own messages,
 * with UICamera.hoveredObject set as the drop target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    // The typed commands, one a line. An action (call, click, tap, drag, key) is followed by a
    // tenth of a second of frames, so the game has taken it in before the next line.
    public static class Commands
    {
        /// <summary>
        /// Printed at start-up, for an unknown command and for any line whose words are missing or
        /// malformed.
        /// </summary>
        public const string Usage = "Commands: call <Script>.<Method> [args] | click <name> [n] | tap <x> <y> | "
            + "drag <fx> <fy> <tx> <ty> | key escape | wait <seconds> | show | quit";

        // Runs one line; false when it is quit.
        public static bool Run(string line, TextWriter output)
        {
            // words and starts run in parallel: starts[k] is the offset of words[k] in line. For
            // example, "call A.B  x y" gives words call, A.B, x, y and starts 0, 5, 10, 12.
            List<string> words = new List<string>();
            List<int> starts = new List<int>();
            Split(line, words, starts);
            // An empty or all-blank line does nothing and runs no frames.
            if (words.Count == 0)
            {
                return true;
            }
            // Only the command word is case-insensitive; the arguments keep their case.
            string command = words[0].ToLowerInvariant();
            try
            {
                switch (command)
                {
                    case "quit":
                        return false;
                    case "show":
                        View.Show(output);
                        return true;
                    case "wait":
                        // wait runs its own frames and returns before the tenth-second pause
                        // below.
                        Loop.Frames(float.Parse(words[1], CultureInfo.InvariantCulture));
                        return true;
                    case "key":
                        if (words[1].ToLowerInvariant() != "escape")
                        {
                            output.WriteLine("Only the escape key exists");
                            return true;
                        }
                        // break rather than return, so the pause after the switch lets the key
                        // press be handled.
                        Host.PressKey(KeyCode.Escape);
                        break;
                    case "call":
                        Call(line, words, starts, output);
                        break;
                    case "click":
                        // The count defaults to 1, so "click OkBtn 2" picks the second shown
                        // object called OkBtn.
                        Click(words[1], words.Count > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 1, output);
                        break;
                    case "tap":
                        // Square throws ArgumentOutOfRangeException for off-board numbers, and the
                        // catch below turns that into the usage text.
                        Tap(Square(words[1], words[2]), output);
                        break;
                    case "drag":
                        Drag(Square(words[1], words[2]), Square(words[3], words[4]), output);
                        break;
                    default:
                        output.WriteLine(Usage);
                        return true;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentOutOfRangeException || e is OverflowException)
            {
                // A missing word (the List indexer throws ArgumentOutOfRangeException), a bad
                // number, or an off-board square all end here. Any other exception type passes on
                // to the caller.
                output.WriteLine(Usage);
                return true;
            }
            // Only actions that reach here get these frames.
            Loop.Frames(0.1f);
            return true;
        }

        /// <summary>
        /// Scans character by character. Runs of whitespace only separate words, and there is no
        /// quoting, so a typed "" stays a two-character word that Arguments treats as an empty
        /// string.
        /// </summary>
        private static void Split(string line, List<string> words, List<int> starts)
        {
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                    continue;
                }
                int start = i;
                while (i < line.Length && !char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                words.Add(line.Substring(start, i - start));
                starts.Add(start);
            }
        }

        // call <Script>.<Method> [args]: the public method on the scene's component of that class
        // (a shown one first, else a hidden one). Arguments are converted to the parameters'
        // types; "" is an empty string, missing strings are empty, and a last string parameter
        // takes the rest of the line.
        private static void Call(string line, List<string> words, List<int> starts, TextWriter output)
        {
            // A line of only "call" fails here on words[1], which Run catches.
            string target = words[1];
            int dot = target.IndexOf('.');
            // No dot, or a dot as the first character, means there is no class name.
            if (dot <= 0)
            {
                output.WriteLine(Usage);
                return;
            }
            // The split is at the first dot, so "Login.A.B" looks for a method literally named
            // "A.B", which no method has.
            string typeName = target.Substring(0, dot);
            string methodName = target.Substring(dot + 1);
            // Scenes.Find prefers a component on an active object and falls back to a hidden one.
            Component component = Scenes.Find(typeName);
            if (component == null)
            {
                output.WriteLine("No " + typeName + " in this scene");
                return;
            }
            List<MethodInfo> methods = new List<MethodInfo>();
            // Public instance methods, inherited ones included, matched by exact case-sensitive
            // name, so every overload is a candidate.
            foreach (MethodInfo m in component.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name == methodName)
                {
                    methods.Add(m);
                }
            }
            // The fewest parameters come first, and the first overload whose parameters accept the
            // words wins. For example, "call X.Foo" runs Foo() rather than Foo(string). List.Sort
            // is not stable, so the order between overloads with equal counts is not fixed.
            methods.Sort((a, b) => a.GetParameters().Length - b.GetParameters().Length);
            foreach (MethodInfo m in methods)
            {
                // null means these words do not fit this overload, so the next one is tried.
                object[] args = Arguments(m.GetParameters(), line, words, starts);
                if (args == null)
                {
                    continue;
                }
                object result;
                try
                {
                    // Exceptions thrown inside the called method arrive wrapped in
                    // TargetInvocationException; no other exception type is caught here.
                    result = m.Invoke(component, args);
                }
                catch (TargetInvocationException e)
                {
                    // Prints the inner exception's type and message and logs it in full. No
                    // further overloads are tried after a failed call.
                    output.WriteLine("Error: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                    Debug.LogError(e.InnerException);
                    return;
                }
                // Methods returning void print nothing; others print their result, or the word
                // null.
                if (m.ReturnType != typeof(void))
                {
                    output.WriteLine(result == null ? "null" : result.ToString());
                }
                return;
            }
            // Reached when there is no such method or when no overload accepted the words.
            output.WriteLine("No " + typeName + "." + methodName + " taking those arguments");
        }

        /// <summary>
        /// Converts the words after "call &lt;Script&gt;.&lt;Method&gt;" to the parameters' types,
        /// one word each. Returns null as soon as any parameter cannot be filled, which tells Call
        /// to skip this overload.
        /// </summary>
        private static object[] Arguments(ParameterInfo[] ps, string line, List<string> words, List<int> starts)
        {
            const int first = 2;
            object[] args = new object[ps.Length];
            bool restTaken = false;
            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType;
                int w = first + i;
                // Fewer words than parameters: an optional parameter gets its declared default, a
                // string gets "", and anything else rejects the overload.
                if (w >= words.Count)
                {
                    if (ps[i].IsOptional)
                    {
                        args[i] = ps[i].DefaultValue;
                    }
                    else if (type == typeof(string))
                    {
                        args[i] = string.Empty;
                    }
                    else
                    {
                        return null;
                    }
                    continue;
                }
                // A word typed as "" stands for an empty string.
                string word = words[w] == "\"\"" ? string.Empty : words[w];
                if (type == typeof(string))
                {
                    // When this is the last parameter and more words follow, it takes the raw line
                    // from this word's start, trimmed, so inner spacing survives. For example,
                    // with Send(string to, string text), the line "call Chat.Send bob hi  there"
                    // sets text to "hi  there".
                    if (i == ps.Length - 1 && w < words.Count - 1)
                    {
                        word = line.Substring(starts[w]).Trim();
                        restTaken = true;
                    }
                    args[i] = word;
                }
                else if (type == typeof(int) && int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    args[i] = n;
                }
                else if (type == typeof(float) && float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    args[i] = f;
                }
                else if (type == typeof(bool) && bool.TryParse(word, out bool b))
                {
                    args[i] = b;
                }
                else
                {
                    // Any other parameter type, or a word that does not parse as the parameter's
                    // type, rejects this overload.
                    return null;
                }
            }
            // Surplus words also reject it unless a last string absorbed them. For example,
            // Foo(int) with the words "1 2" returns null.
            if (!restTaken && words.Count - first > ps.Length)
            {
                return null;
            }
            return args;
        }

        // click <name> [n]: OnClick on the n-th shown object of that name, unless its lock covers it.
        private static void Click(string name, int n, TextWriter output)
        {
            // FindActive counts matches from 1, so an n of 0 or below never matches and lands in
            // the "No shown object" message.
            GameObject go = Scenes.FindActive(name, n);
            if (go == null)
            {
                output.WriteLine("No shown object named " + name + (n > 1 ? " (" + n + ")" : string.Empty));
                return;
            }
            if (View.Locked(go))
            {
                output.WriteLine("The lock covers " + name);
                return;
            }
            // Unity's SendMessage calls OnClick on every component of the object that has it. With
            // the default options, Unity logs an error when none has it.
            go.SendMessage("OnClick");
        }

        /// <summary>
        /// Converts a column and row to a board index of y * 9 + x; for example, 4 9 gives 85. The
        /// messages below invert it with index % 9 and index / 9. Parse failures and the range
        /// check both surface as exceptions that Run turns into the usage text.
        /// </summary>
        private static int Square(string x, string y)
        {
            int fx = int.Parse(x, CultureInfo.InvariantCulture);
            int fy = int.Parse(y, CultureInfo.InvariantCulture);
            if (fx < 0 || fx > 8 || fy < 0 || fy > 9)
            {
                throw new ArgumentOutOfRangeException("x");
            }
            return fy * 9 + fx;
        }

        private static Board ShownBoard(TextWriter output)
        {
            // FindObjectOfType only returns components on active objects. A board whose
            // GetBoardData() is null counts as not shown.
            Board board = Object.FindObjectOfType<Board>();
            if (board == null || board.GetBoardData() == null)
            {
                output.WriteLine("No board is shown");
                return null;
            }
            return board;
        }

        private static PossibleMovePoint MovePointAt(int index)
        {
            // Looks through the active PossibleMovePoint objects for one with this square's Index;
            // returns null when there is none.
            foreach (PossibleMovePoint point in Object.FindObjectsOfType<PossibleMovePoint>())
            {
                if (point.Index == index)
                {
                    return point;
                }
            }
            return null;
        }

        private static Piece PieceAt(Board board, int index)
        {
            Piece piece = board.GetBoardData().GetBoardPieces()[index];
            // An empty slot and a piece on an inactive object are both treated as nothing there.
            return piece != null && piece.gameObject.activeInHierarchy ? piece : null;
        }

        // tap <x> <y>: the move point on that square when one is shown, else the piece there.
        private static void Tap(int index, TextWriter output)
        {
            Board board = ShownBoard(output);
            if (board == null)
            {
                return;
            }
            // A shown move point on the square is used before any piece on it.
            PossibleMovePoint point = MovePointAt(index);
            if (point != null)
            {
                point.gameObject.SendMessage("OnSelect", true);
                return;
            }
            Piece piece = PieceAt(board, index);
            if (piece == null)
            {
                output.WriteLine("Nothing to tap at " + (index % 9) + " " + (index / 9));
                return;
            }
            piece.gameObject.SendMessage("OnClick");
        }

        // drag <fx> <fy> <tx> <ty>: picks up the piece, moves it over the target square (in the
        // board's space, turned when the board is) and drops it there.
        private static void Drag(int from, int to, TextWriter output)
        {
            Board board = ShownBoard(output);
            if (board == null)
            {
                return;
            }
            Piece piece = PieceAt(board, from);
            if (piece == null)
            {
                output.WriteLine("No piece at " + (from % 9) + " " + (from / 9));
                return;
            }
            // The offset from the piece to the target square is negated when the board is flipped.
            // For example, a delta of (90, -90) becomes (-90, 90).
            Vector3 delta = board.GetBoardData().GetPositionFromIndex(to) - piece.transform.localPosition;
            if (board.Flip)
            {
                delta = delta * -1f;
            }
            GameObject go = piece.gameObject;
            // The order mirrors a real drag: start, one move by the whole offset, then the end
            // with a hovered target in place.
            go.SendMessage("OnDragStart");
            go.SendMessage("OnDrag", new Vector2(delta.x, delta.y));
            PossibleMovePoint point = MovePointAt(to);
            // OnDragEnd reads UICamera.hoveredObject as the drop target: the move point on the
            // target square if one exists, otherwise the board itself.
            UICamera.hoveredObject = point != null ? point.gameObject : board.gameObject;
            go.SendMessage("OnDragEnd");
            // Cleared so later input does not see a stale hover from this drag.
            UICamera.hoveredObject = null;
        }
    }
}
