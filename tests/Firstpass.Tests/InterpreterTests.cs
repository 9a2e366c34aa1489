using Xunit;

public class InterpreterTests
{
	private static InterpreterContext CreateContext()
	{
		SimulationObjectDescriptor descriptor = new SimulationObjectDescriptor("ClassColony", "Class");
		descriptor.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Population", 10f));
		descriptor.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Food", 1f));
		SimulationObject colony = new SimulationObject("Colony", descriptor);
		colony.UpdateProperties();
		return new InterpreterContext(colony);
	}

	[Fact]
	public void Execute_AppliesPrecedenceOfComparisonsNotAndOr()
	{
		// Blanks are dropped, so words are delimited by quotes, parentheses, '$', '!' and digits.
		Assert.Equal(new[] { "a", "b", "and", "c", "or" }, Interpreter.InfixTransform("'a' and 'b' or 'c'"));

		InterpreterContext context = CreateContext();
		// (10 > 5) and not (1 >= 3) or false
		string[] rpn = Interpreter.InfixTransform("$(Population) gt 5 and !($(Food) ge 3) or 'false'");
		Assert.Equal(true, Interpreter.Execute(rpn, context));
		// "and" binds tighter than "or": (false and true) or true.
		Assert.Equal(true, Interpreter.Execute(Interpreter.InfixTransform("'false' and 'true' or 'true'"), context));
		Assert.Equal(false, Interpreter.Execute(Interpreter.InfixTransform("'false' and ('true' or 'true')"), context));
		Assert.Equal(false, Interpreter.Execute(Interpreter.InfixTransform("!($(Population) eq 10)"), context));
		// Operators of one level group left to right: (true andnot true) and false, (false ornot true) or true;
		// stacked nots still apply one after the other.
		Assert.Equal(false, Interpreter.Execute(Interpreter.InfixTransform("'true' andnot 'true' and 'false'"), context));
		Assert.Equal(true, Interpreter.Execute(Interpreter.InfixTransform("'false' ornot 'true' or 'true'"), context));
		Assert.Equal(true, Interpreter.Execute(Interpreter.InfixTransform("!!'true'"), context));
	}

	[Fact]
	public void Execute_UnknownOperatorStaysAnOperandAndBrokenExpressionsGiveFalse()
	{
		InterpreterContext context = CreateContext();
		// "xor" is no operator: it is pushed like a value and, being last, is the result.
		Assert.Equal("xor", Interpreter.Execute(new[] { "true", "false", "xor" }, context));
		// An operator without its operands, or with operands that are not booleans, fails to false.
		Assert.Equal(false, Interpreter.Execute(new[] { "true", "and" }, context));
		Assert.Equal(false, Interpreter.Execute(Interpreter.InfixTransform("'maybe' or 'true'"), context));
		Assert.Throws<System.ArgumentNullException>(() => Interpreter.Tokenize(null));
	}

	[Fact]
	public void Execute_ComparesWithAnEmptyQuotedString()
	{
		InterpreterContext context = CreateContext();
		Assert.Equal(new[] { "a", "", "ne" }, Interpreter.InfixTransform("'a' ne ''"));
		Assert.Equal(true, Interpreter.Execute(Interpreter.InfixTransform("'a' ne ''"), context));
		Assert.Equal(true, Interpreter.Execute(Interpreter.InfixTransform("'' eq ''"), context));
		Assert.Equal(false, Interpreter.Execute(Interpreter.InfixTransform("'a' eq ''"), context));
	}
}
