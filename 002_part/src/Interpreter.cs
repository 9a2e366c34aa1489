/*
 * Evaluates boolean filter expressions in three stages. Tokenize splits the text into tokens,
 * InfixTransform reorders them into reverse Polish notation, and Execute evaluates that array on a
 * value stack. "$(...)" and "count(...)" sequences are resolved only in Execute, through the
 * InterpreterContext passed in. The two static tables drive the last two stages: one gives
 * precedence to InfixTransform, and the other maps each operator name to its implementation for
 * Execute. The transforms report failure as null and Execute reports it as false; a null
 * expression given to Tokenize still throws.
 */
using System;
using System.Collections.Generic;

public abstract class Interpreter {
	#region Fields

	/// <summary>
	/// Every operator uses this binary signature; the unary not receives null as left.
	/// </summary>
	private delegate object Operator(object left, object right);

	/// <summary>
	/// Lower numbers bind tighter: comparisons (1), then eq/ne (2), not (3), the and-family (4) and
	/// the or-family (5).
	/// </summary>
	private static Dictionary<string, int> operatorsByPrecedence;
	private static Dictionary<string, Operator> operators;

	#endregion
	#region Constructors

	static Interpreter() {
		operatorsByPrecedence = new Dictionary<string, int>{
			{ "gt", 1 },
			{ "ge", 1 },
			{ "lt", 1 },
			{ "le", 1 },
			{ "eq", 2 },
			{ "ne", 2 },
			{ "not", 3 },
			{ "andnot", 4 },
			{ "and", 4 },
			{ "or", 5 },
			{ "ornot", 5 },
		};

		operators = new Dictionary<string, Operator> {
			{ "not", OperatorNot },
			{ "and", OperatorAnd },
			{ "or", OperatorOr },
			{ "andnot", OperatorAndNot },
			{ "ornot", OperatorOrNot },
			{ "gt", OperatorGt },
			{ "ge", OperatorGe },
			{ "lt", OperatorLt },
			{ "le", OperatorLe },
			{ "eq", OperatorEq },
			{ "ne", OperatorNe }
		};
	}

	#endregion
	#region Methods

	public static bool IsAlpha(char character) {
		return 0 <= "abcdefghijklmnopqrstuvwxyz".IndexOf(character);
	}

	public static bool IsNumber(char character) {
		return 0 <= "0123456789".IndexOf(character);
	}

	/// <summary>
	/// An operator pops right and then left, and pushes its result. A token containing "$" or
	/// "count" is replaced by context.Evaluate, and any other token is pushed as a raw string. The
	/// top of the stack is the result. Any exception, including one from a null rpn, becomes false.
	/// Example: "$(a) $(b) not and" with a=true and b=false gives true.
	/// </summary>
	public static object Execute(string[] rpn, InterpreterContext context)
	{
		try {
			if(rpn == null) {
				throw new ArgumentNullException();
			}
			if(rpn.Length == 0) {
				return false;
			}
			Stack<object> args = new Stack<object>();
			string token = null;
			for(int cpt = 0; cpt < rpn.Length; ++cpt) {
				token = rpn[cpt];
				if(token == null) {
					throw new InvalidOperationException();
				}
				Operator op;
				operators.TryGetValue(token, out op);
				if(op != null) {
					// With an empty stack, not falls through to the binary check, which also fails
					// and throws.
					if(op == OperatorNot && 1 <= args.Count) {
						object right = args.Pop();
						args.Push(op(null, right));
					}
					else if(2 <= args.Count) {
						object right = args.Pop();
						object left = args.Pop();
						args.Push(op(left, right));
					}
					else {
						throw new InvalidOperationException();
					}
				}
				else {
					// HACK: force evaluation of the name
					if(InterpreterContext.StartsWithSequence(token)) {
						args.Push(context.Evaluate(token));
					}
					else {
						args.Push(token);
					}
				}
			}
			return args.Count != 0 ? args.Pop() : false;
		}
		catch {
			return false;
		}
	}

	public static string[] InfixTransform(string expression) {
		string[] tokens = Tokenize(expression);
		return tokens != null ? InfixTransform(tokens) : null;
	}

	/// <summary>
	/// This is a shunting-yard pass. Example: "$(a)", "and", "not", "$(b)" gives "$(a) $(b) not
	/// and", because not (3) does not pop and (4). An unmatched ")" pops an empty stack, which
	/// throws, so the method returns null.
	/// </summary>
	public static string[] InfixTransform(string[] tokens) {
		Queue<string> queue = new Queue<string>();
		Stack<string> stack = new Stack<string>();
		try {
			string token = null;
			for(int cpt = 0; cpt < tokens.Length; ++cpt) {
				token = tokens[cpt];
				// This check runs before the operator table, so any token containing "$" or
				// "count" goes out as an operand.
				if(InterpreterContext.StartsWithSequence(token)) {
					queue.Enqueue(token);
				}
				else if(operatorsByPrecedence.ContainsKey(token)) {
					while(0 != stack.Count && operatorsByPrecedence.ContainsKey(stack.Peek())) {
						// Pops operators with a larger or equal precedence number, so equal-level
						// binary operators group left-to-right; the unary not stays stacked. For
						// "a and b or c", and (4) is popped when or (5) arrives, giving
						// "a b and c or".
						if(0 < stack.Count && (operatorsByPrecedence[token] > operatorsByPrecedence[stack.Peek()] || (token != "not" && operatorsByPrecedence[token] == operatorsByPrecedence[stack.Peek()]))) {
							string op = stack.Pop();
							queue.Enqueue(op);
						}
						else {
							break;
						}
					}
					stack.Push(token);
				}
				else if(token == "(") {
					stack.Push(token);
				}
				else if(token == ")") {
					while(0 < stack.Count && stack.Peek() != "(") {
						queue.Enqueue(stack.Pop());
					}
					stack.Pop();
				}
				else {
					queue.Enqueue(token);
				}
			}
			while(0 < stack.Count && operatorsByPrecedence.ContainsKey(stack.Peek())) {
				queue.Enqueue(stack.Pop());
			}
			string[] result = new string[queue.Count];
			int i = 0;
			while(0 < queue.Count) {
				result[i] = queue.Dequeue();
				++i;
			}
			return result;
		}
		catch {
			return null;
		}
	}

	/// <summary>
	/// Spaces and tabs are removed first, including inside quotes. After that, tokens are split
	/// only by character class: a word runs until a digit or one of "$()'!". So "$(a)and!$(b)"
	/// gives "$(a)", "and", "not", "$(b)", while "a and b" gives the single word "aandb".
	/// </summary>
	public static string[] Tokenize(string expression) {
		if(expression == null) {
			throw new ArgumentNullException();
		}
		try {
			List<string> tokens = new List<string>();
			expression = expression.Replace(" ", string.Empty);
			expression = expression.Replace("\t", string.Empty);
			int cpt = 0;
			while(cpt < expression.Length) {
				string sequence = null;
				if(InterpreterContext.StartsWithSequence(expression, cpt, out sequence)) {
					tokens.Add(sequence);
					cpt += sequence.Length;
				}
				else if(expression[cpt] == '(' || expression[cpt] == ')') {
					tokens.Add(expression.Substring(cpt++, 1));
				}
				else if(expression[cpt] == '\'') {
					// A quoted string yields its inner text without the quotes. An unterminated
					// quote stops tokenizing and keeps the tokens found so far.
					int next = expression.IndexOf('\'', cpt + 1);
					if(-1 != next) {
						tokens.Add(expression.Substring(cpt + 1, next - cpt - 1));
						cpt = next + 1;
					}
					else {
						break;
					}
				}
				else if(expression[cpt] == '!') {
					tokens.Add("not");
					++cpt;
				}
				else {
					int token = cpt;
					if(IsNumber(expression[cpt])) {
						while(++cpt < expression.Length && (IsNumber(expression[cpt]) || (cpt != token && (expression[cpt] == '.')))) {
							/* NOP */
						}
					}
					else {
						while(++cpt < expression.Length && (!IsNumber(expression[cpt]) && -1 == "$()'!".IndexOf(expression[cpt]))) {
							/* NOP */
						}
					}
					tokens.Add(expression.Substring(token, cpt - token));
				}
			}
			return tokens.ToArray();
		}
		catch(Exception exc) {
			Diagnostics.LogError("[Interpreter] Tokenize: Exception caught:" + exc.ToString());
			return null;
		}
	}

	#endregion
	#region Operators
	private static object OperatorNot(object left, object right)
	{
		Diagnostics.Assert(left == null, "Unary operator can't have left operand");
		// Nonzero numbers convert to true. Strings other than forms of "True" or "False" throw,
		// and Execute turns that into false.
		return !((bool)Convert.ChangeType(right, typeof(bool)));
	}

	private static object OperatorAnd(object left, object right)
	{
		return (bool)Convert.ChangeType(left, typeof(bool)) && (bool)Convert.ChangeType(right, typeof(bool));
	}

	private static object OperatorOr(object left, object right)
	{
		return (bool)Convert.ChangeType(left, typeof(bool)) || (bool)Convert.ChangeType(right, typeof(bool));
	}

	private static object OperatorAndNot(object left, object right)
	{
		return OperatorAnd(left, OperatorNot(null, right));
	}

	private static object OperatorOrNot(object left, object right)
	{
		return OperatorOr(left, OperatorNot(null, right));
	}

	private static object OperatorEq(object left, object right)
	{
		// The comparison is numeric only when an operand is already a float. Otherwise Equals
		// needs matching types, so int 3 and string "3" are unequal, and a null left throws.
		if(left is float || right is float) {
			return (float)Convert.ChangeType(left, typeof(float)) == (float)Convert.ChangeType(right, typeof(float));
		}
		else {
			return left.Equals(right);
		}
	}

	private static object OperatorGe(object left, object right)
	{
		// Both sides are converted to float, so numeric string tokens compare as numbers.
		return (float)Convert.ChangeType(left, typeof(float)) >= (float)Convert.ChangeType(right, typeof(float));
	}

	private static object OperatorGt(object left, object right)
	{
		return (float)Convert.ChangeType(left, typeof(float)) > (float)Convert.ChangeType(right, typeof(float));
	}

	private static object OperatorLe(object left, object right)
	{
		return (float)Convert.ChangeType(left, typeof(float)) <= (float)Convert.ChangeType(right, typeof(float));
	}

	private static object OperatorLt(object left, object right)
	{
		return (float)Convert.ChangeType(left, typeof(float)) < (float)Convert.ChangeType(right, typeof(float));
	}

	private static object OperatorNe(object left, object right)
	{
		return !((bool)OperatorEq(left, right));
	}

	#endregion
}
