/**
*   Converts an infix boolean expression containing:
*       operators (|) and (&) and operands (0) and (1)
*       parentheses []
*   Usage:
*   string infix_expression;	// "0|[1&0]"
*   String postfix = Postfix.ConvertInfixToPostfix(infix_expression);
*   bool evaluation = Postfix.Evaluate(postfix);
**/
using System;
using System.Collections;

public class Postfix
{

	/// <summary>
	/// Working state shared by all methods: the conversion, the evaluation and IsBalanced each
	/// clear and reuse this same stack and length, so one call must finish before another starts.
	/// </summary>
	protected static string postfix = string.Empty;
	protected static Stack stack = new Stack();

	protected const int MAX_OPERATORS = 2;
	/// <summary>
	/// The index in this array is the rank that TestPrecedence compares: AND at 0, OR at 1.
	/// </summary>
	protected static char[] PRECEDENCES = new char[] { AND, OR };

	public const char TRUE = '1';
	public const char FALSE = '0';
	public const char AND = '&';
	public const char OR = '|';
	public const char LPAR = '[';
	public const char RPAR = ']';
	public const char NOT = '!';
	protected static char operand;
	protected static int length;

	private static Stamp convertStamp = Stamp.New("Postfix.ConvertInfixToPostfix", true);
	private static Stamp evaluateStamp = Stamp.New("Postfix.Evaluate", true);

	/**
		*  Converts an INFIX expression into an equivalent POSTFIX expression.
		**/

	public static string ConvertInfixToPostfix(string infix)
	{
		convertStamp.Start();
		string expr = ConvertInfixToPostfixInternal(infix);
		convertStamp.End();

		return expr;
	}

	private static string ConvertInfixToPostfixInternal(string infix)
	{

		length = infix.Length;
		postfix = string.Empty;
		stack.Clear();

		// Operands go straight to the output, operators wait on the stack, and brackets group
		// them. Characters not listed, such as spaces, are skipped. E.g. "0|[1&0]" yields "010&|".
		for (int i = 0; i < length; i++)
		{
			if (infix[i] == TRUE || infix[i] == FALSE)
			{
				postfix += infix[i];
			}
			else if (infix[i] == AND || infix[i] == OR)
			{
				// Pops stacked operators while TestPrecedence allows and stops at an open bracket,
				// so operators inside a group stay with it.
				while (stack.Count != 0 && (char)stack.Peek() != LPAR)
				{
					if (TestPrecedence((char)stack.Peek(), infix[i]))
					{
						operand = (char)stack.Pop();
						postfix += operand;
					}
					else
						break;
				}
				stack.Push(infix[i]);
			}
			else if (infix[i] == LPAR)
			{
				stack.Push(LPAR);
			}
			else if (infix[i] == RPAR)
			{
				// A closing bracket flushes operators back to its matching open bracket; with no
				// open bracket it empties the stack.
				while (stack.Count != 0 && (char)stack.Peek() != LPAR)
				{
					operand = (char)stack.Pop();
					postfix += operand;
				}
				// Remove Left Parenthesis (LPAR).

				if (stack.Count != 0)
					stack.Pop();
			}
		}
		// Operators still on the stack at the end are appended in pop order.
		while (stack.Count != 0)
		{
			operand = (char)stack.Pop();
			postfix += operand;
		}
		return postfix;
	}

	/**
		*  Evaluates a POSTFIX expression and returns a boolean.
		**/

	public static bool Evaluate(string postfix)
	{
		evaluateStamp.Start();
		bool result = EvaluateInternal(postfix);
		evaluateStamp.End();

		return result;
	}

	private static bool EvaluateInternal(string postfix)
	{
		// Empty input evaluates to false.
		if (postfix == string.Empty)
		{
			return false;
		}

		bool r = false;
		length = postfix.Length;
		stack.Clear();

		// Each operator pops two '1'/'0' characters and pushes its result as a character; e.g.
		// "010&|" pushes 0, 1, 0, then & gives 0, then | gives 0, so the result is false.
		for (int i = 0; i < length; i++)
		{
			if (postfix[i] == TRUE || postfix[i] == FALSE)
			{
				stack.Push(postfix[i]);
			}
			else if (postfix[i] == AND || postfix[i] == OR)
			{
				bool first = (char)stack.Pop() == TRUE;
				bool second = (char)stack.Pop() == TRUE;

				if (postfix[i] == AND)
				{
					r = first && second;
				}
				else if (postfix[i] == OR)
				{
					r = first || second;
				}
				stack.Push(r ? TRUE : FALSE);
			}
		}
		// The value left on the stack is the result.
		r = (char)stack.Pop() == TRUE;
		return r;
	}

	public static bool IsBalanced(string infix)
	{
		// Only bracket characters are checked; every other character is ignored.
		if (infix == string.Empty) return false;

		bool ok = true;
		length = infix.Length;
		stack.Clear();

		for (int i = 0; ok && i < length; i++)
		{
			if (infix[i] == LPAR)
			{
				stack.Push(infix[i]);
			}
			else if (infix[i] == RPAR)
			{
				if (stack.Count == 0)
				{
					ok = false;
				}
				else
				{
					char c = (char)stack.Pop();
					ok = c == LPAR;
				}
			}
		}
		// Balanced means every ']' closed an open '[' and none remain open.
		return ok && stack.Count == 0;
	}

	protected static bool TestPrecedence(char op1, char op2)
	{
		int p1, p2;
		p1 = p2 = 0;

		// Because of the else-if, a character that matches op1 is never also recorded as op2, so
		// equal operators leave p2 at 0: '&' against '&' gives 0<=0 (pop), '|' against '|' gives
		// 1<=0 (no pop). '&' against '|' pops, '|' against '&' does not.
		for (int i = 0; i < MAX_OPERATORS; i++)
		{
			if (PRECEDENCES[i] == op1)
			{
				p1 = i;
			}
			else if (PRECEDENCES[i] == op2)
			{
				p2 = i;
			}
		}
		return (p1 <= p2);
	}
}
