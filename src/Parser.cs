/*
 * Fills the public fields of an object from arguments such as -name:value or /short:value,
 * matching the full name or the ShortName of each field's ArgumentAttribute, which every public
 * field needs. It then gives unset fields their defaults and prints the first error followed by a
 * usage list.
 */
using System.Reflection;

namespace X509.Util
{
	public enum ArgumentType { Required, AtMostOnce }

	public class ArgumentAttribute(ArgumentType type) : Attribute
	{
		public ArgumentType Type=type;
		public string ShortName, HelpText;
		public object DefaultValue;
	}

	public class Parser
	{
		public static bool ParseArgumentsWithUsage(string[] args, object destination)
		{
			FieldInfo[] fields=destination.GetType().GetFields();
			List<FieldInfo> given=[];
			string error=null;
			foreach (string arg in args){
				string[] pair=arg.Substring(1).Split(':', 2);
				string name=pair[0].TrimEnd('+', '-');
				FieldInfo field=Array.Find(fields, f => f.Name == name || f.GetCustomAttribute<ArgumentAttribute>().ShortName == name);
				try {
					// A repeated field is refused whatever its ArgumentType, and a name without a
					// value is accepted only for bools.
					if ("-/".IndexOf(arg[0]) < 0 || given.Contains(field) || pair.Length == 1 && field.FieldType != typeof(bool)){
						throw new ArgumentException();
					}
					// Without a value, a trailing minus gives false: -e- sets false, while -e or
					// -e+ sets true.
					field.SetValue(destination, Convert.ChangeType(pair.Length > 1 ? pair[1] : !pair[0].EndsWith("-"), field.FieldType));
					given.Add(field);
				}
				catch {
					// Only the first error is kept. -? matches no field, so it fails here and
					// makes the message a plain usage heading.
					error??=name == "?" ? "usage:" : "error: bad argument " + arg;
				}
			}
			string usage=string.Empty;
			foreach (FieldInfo field in fields){
				ArgumentAttribute a=field.GetCustomAttribute<ArgumentAttribute>();
				if (!given.Contains(field)){
					field.SetValue(destination, a.DefaultValue);
					error??=a.Type == ArgumentType.Required ? "error: missing argument -" + field.Name : null;
				}
				usage+=$"\n-{field.Name}:{field.FieldType.Name} or -{a.ShortName}: {a.HelpText} {a.DefaultValue}";
			}
			if (error != null){
				Console.WriteLine(error + usage);
			}
			return error == null;
		}
	}
}
