// Stands in for the Expressive expression library (not served by any registry): parses a formula with [variables]
// and evaluates it over a variable dictionary; the parsing and evaluation are handed on to NCalc (NCalcSync package).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Expressive
{
    [Flags]
    public enum ExpressiveOptions
    {
        None = 0,
        /// <summary>Function and variable names and string comparisons ignore case.</summary>
        IgnoreCase = 1,
        /// <summary>The parsed formula is not kept in the shared cache.</summary>
        NoCache = 2
    }

    public class Expression
    {
        private readonly string _expression;
        private readonly ExpressiveOptions _options;
        private readonly StringComparer _nameComparer;

        public Expression(string expression, ExpressiveOptions options)
        {
            _expression = expression;
            _options = options;
            _nameComparer = options.HasFlag(ExpressiveOptions.IgnoreCase) ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        }

        /// <summary>The names of the [variables] the formula uses, each once.</summary>
        public string[] ReferencedVariables => CreateNCalcExpression().GetParameterNames().Distinct(_nameComparer).ToArray();

        public object Evaluate(IDictionary<string, object> variables)
        {
            var expression = CreateNCalcExpression();
            if (expression.HasErrors())
            {
                throw new FormatException("The expression '" + _expression + "' could not be parsed: " + expression.Error?.Message, expression.Error);
            }
            var values = new Dictionary<string, object>(variables ?? new Dictionary<string, object>(), _nameComparer);
            expression.EvaluateParameter += (name, args) =>
            {
                if (!values.TryGetValue(name, out var value))
                {
                    throw new ArgumentException("The variable '" + name + "' has no value.");
                }
                args.Result = value;
            };
            return expression.Evaluate();
        }

        private NCalc.Expression CreateNCalcExpression()
        {
            var expression = new NCalc.Expression(_expression, CultureInfo.InvariantCulture);
            var options = NCalc.ExpressionOptions.None;
            if (_options.HasFlag(ExpressiveOptions.IgnoreCase))
            {
                options |= NCalc.ExpressionOptions.IgnoreCaseAtBuiltInFunctions | NCalc.ExpressionOptions.CaseInsensitiveStringComparer;
            }
            if (_options.HasFlag(ExpressiveOptions.NoCache))
            {
                options |= NCalc.ExpressionOptions.NoCache;
            }
            expression.Options = options;
            return expression;
        }
    }
}
