// Stand-in for CommandLineParser 1.9, which is not served here: only the members that
// src/GenProcessModuleInfo.cs calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
   [AttributeUsage(AttributeTargets.Property)]
   public class OptionAttribute : Attribute
   {
      public char ShortName { get; private set; }
      public string LongName { get; private set; }
      public bool Required { get; set; }
      public string HelpText { get; set; }

      public OptionAttribute(char shortName, string longName)
      {
         ShortName = shortName;
         LongName = longName;
      }
   }

   [AttributeUsage(AttributeTargets.Property)]
   public class ParserStateAttribute : Attribute
   {
      internal static PropertyInfo PropertyOf(object options)
      {
         return options.GetType().GetProperties().FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)));
      }
   }

   [AttributeUsage(AttributeTargets.Method)]
   public class HelpOptionAttribute : Attribute
   {
   }

   public interface IParserState
   {
      List<string> Errors { get; }
   }

   public class ParserState : IParserState
   {
      public List<string> Errors { get; private set; }

      public ParserState()
      {
         Errors = new List<string>();
      }
   }

   public class Parser
   {
      public static readonly Parser Default = new Parser();

      /// <summary>
      /// Sets each [Option] property from "-x value" or "--name value". Returns false for "--help",
      /// and for errors, which it records in a new state on the [ParserState] property.
      /// </summary>
      public bool ParseArguments(string[] args, object options)
      {
         if (args.Contains("--help"))
         {
            return false;
         }

         PropertyInfo[] properties = options.GetType().GetProperties();
         ParserState state = new ParserState();
         HashSet<PropertyInfo> given = new HashSet<PropertyInfo>();
         for (int i = 0; i < args.Length; i++)
         {
            PropertyInfo property = properties.FirstOrDefault(p => p.GetCustomAttribute<OptionAttribute>() is OptionAttribute o
               && (args[i] == "-" + o.ShortName || args[i] == "--" + o.LongName));
            if (property == null)
            {
               state.Errors.Add("Unknown option: " + args[i]);
            }
            else if (i + 1 >= args.Length)
            {
               state.Errors.Add("Option " + args[i] + " needs a value.");
            }
            else
            {
               // This stub stores the raw argument text, so it can only fill string properties,
               // whereas CommandLineParser converts the value to the property's type. Forms such
               // as "--name=value" reach the unknown-option branch here and are reported as
               // errors.
               property.SetValue(options, args[++i]);
               given.Add(property);
            }
         }

         foreach (PropertyInfo property in properties)
         {
            OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
            if (option != null && option.Required && !given.Contains(property))
            {
               state.Errors.Add("Required option --" + option.LongName + " is missing.");
            }
         }

         PropertyInfo stateProperty = ParserStateAttribute.PropertyOf(options);
         if (stateProperty != null)
         {
            stateProperty.SetValue(options, state);
         }
         return state.Errors.Count == 0;
      }
   }
}

namespace CommandLine.Text
{
   public class HelpText
   {
      private readonly StringBuilder errors = new StringBuilder();
      private readonly StringBuilder optionLines = new StringBuilder();

      /// <summary>
      /// Lists each [Option] of the options, and calls onError when their parser state holds
      /// errors. The program passes false as the last argument; the stand-in takes no other value.
      /// </summary>
      public static HelpText AutoBuild(object options, Action<HelpText> onError, bool unused)
      {
         HelpText help = new HelpText();
         foreach (PropertyInfo property in options.GetType().GetProperties())
         {
            OptionAttribute option = property.GetCustomAttribute<OptionAttribute>();
            if (option != null)
            {
               help.optionLines.AppendFormat("  -{0}, --{1,-10} {2}{3}", option.ShortName, option.LongName,
                  option.Required ? "Required. " : "", option.HelpText).AppendLine();
            }
         }
         if (options.GetType().GetMethods().Any(m => m.IsDefined(typeof(HelpOptionAttribute))))
         {
            help.optionLines.AppendLine("  --help           Display this help screen.");
         }

         if (ErrorsOf(options).Count > 0)
         {
            onError(help);
         }
         return help;
      }

      public static void DefaultParsingErrorsHandler(object options, HelpText current)
      {
         foreach (string error in ErrorsOf(options))
         {
            current.errors.AppendLine("  " + error);
         }
      }

      private static List<string> ErrorsOf(object options)
      {
         PropertyInfo stateProperty = ParserStateAttribute.PropertyOf(options);
         IParserState state = stateProperty == null ? null : stateProperty.GetValue(options) as IParserState;
         return state == null ? new List<string>() : state.Errors;
      }

      public override string ToString()
      {
         string errorPart = errors.Length > 0 ? "ERROR(S):" + Environment.NewLine + errors + Environment.NewLine : "";
         return errorPart + "Options:" + Environment.NewLine + optionLines;
      }

      public static implicit operator string(HelpText help)
      {
         return help.ToString();
      }
   }
}
