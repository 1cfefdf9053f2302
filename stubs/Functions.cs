// Stand-ins for the host's function manager and dialogs, the safety popup, the scope GUI and the trace
// tool. Dialogs print their id and texts on standard output; those that return the user's choice read
// one line from standard input (yes, no, ok, cancel).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ParametersManager.Valorizations.Model;

namespace DD.FM
{
    public class MsgConf
    {
        public string title;
        public MsgIco iconType;
        public MsgStyle buttonsList;
    }

    public enum MsgIco { Warning, WARNING = Warning }

    public enum MsgStyle { OK, OKOnly = OK, YESNO, NoYes = YESNO }

    public enum MsgBt { OkButton, YesButton, NoButton }
}

namespace DD.FM.Architecture
{
    public enum FdtDtmContextPhase { SelfConnect, Connect, Disconnect }

    public interface IFunctionsProvider
    {
        void DisplayComplexDialogBoxNoBorder(string guiId, object[] arguments);
        void DisableFunctions(string[] functionIds);
        void EnableFunctions(string[] functionIds);
        DD.FM.MsgBt DisplayMessageDialogBox(DD.FM.MsgConf configuration, List<string> lines);
    }

    public class FunctionsManagerBrick : IFunctionsProvider
    {
        public readonly HashSet<string> DisabledFunctions = new HashSet<string>();

        public void DisplayComplexDialogBoxNoBorder(string guiId, object[] arguments)
        {
            Console.WriteLine("[dialog] " + guiId + ": " + Describe(arguments));
        }

        public void DisplayComplexDialogBox(string guiId, object[] arguments)
        {
            Console.WriteLine("[dialog, bordered] " + guiId + ": " + Describe(arguments));
        }

        public object[] DisplayModalDialogBox(string guiId, bool modal, object[] arguments)
        {
            Console.WriteLine("[modal dialog] " + guiId + ": " + Describe(arguments));
            return new object[] { true };
        }

        public DD.FM.MsgBt DisplayMessageDialogBox(DD.FM.MsgConf configuration, List<string> lines)
        {
            Console.WriteLine("[message box] " + configuration.title + " (" + configuration.iconType + ", " + configuration.buttonsList + "): " + string.Join(" / ", lines));
            if (configuration.buttonsList != DD.FM.MsgStyle.YESNO)
            {
                return DD.FM.MsgBt.OkButton;
            }
            return Answer("yes/no") == "yes" ? DD.FM.MsgBt.YesButton : DD.FM.MsgBt.NoButton;
        }

        public void DisableFunctions(string[] functionIds)
        {
            DisabledFunctions.UnionWith(functionIds);
            Console.WriteLine("[functions] disabled " + string.Join(", ", functionIds));
        }

        public void EnableFunctions(string[] functionIds)
        {
            DisabledFunctions.ExceptWith(functionIds);
            Console.WriteLine("[functions] enabled " + string.Join(", ", functionIds));
        }

        /// <summary>Reads the user's answer; no more input counts as a refusal.</summary>
        public static string Answer(string choices)
        {
            Console.WriteLine("  answer (" + choices + ")?");
            string line = Console.In.ReadLine();
            return line == null ? "" : line.Trim().ToLowerInvariant();
        }

        private static string Describe(object[] arguments)
        {
            if (arguments == null)
            {
                return "";
            }
            return string.Join(", ", arguments.Select(a => a is System.Collections.IEnumerable && !(a is string)
                ? string.Join(" / ", ((System.Collections.IEnumerable)a).Cast<object>()) : Convert.ToString(a)));
        }
    }
}

namespace GUIDeviceLibrary.SafetyPopup
{
    public enum ePopupButtonType { OkCancel }

    /// <summary>Safety texts by parameter id, taken from the model's SafetyMessages configuration.</summary>
    public class SafetyMessages
    {
        public SafetyMessages()
        {
            SafetyParameters = new Dictionary<string, string>();
        }

        public Dictionary<string, string> SafetyParameters { get; private set; }

        public void FillSafetyDictionaries(IModel model)
        {
            ParametersManager.Valorizations.Configurations.IConfiguration messages = model.GetConfiguration("SafetyMessages");
            foreach (ParametersManager.Valorizations.Parameters.IParameter message in messages.GetParameters())
            {
                SafetyParameters[message.Id] = message.GetAttribute("Text").AsString();
            }
        }
    }

    public class SafetyPopupWindow
    {
        private readonly string message;

        public SafetyPopupWindow(string message, ePopupButtonType buttons)
        {
            this.message = message;
        }

        public DialogResult ShowDialog()
        {
            Console.WriteLine("[safety popup] " + message);
            return DD.FM.Architecture.FunctionsManagerBrick.Answer("ok/cancel") == "ok" ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}

namespace ScopeGUI
{
    /// <summary>The scope window: reloading prints the scope settings of the ExtraDataPM model.</summary>
    public class ScopeGUIBrick
    {
        private readonly IModel scopeModel;

        public ScopeGUIBrick(IModel scopeModel)
        {
            this.scopeModel = scopeModel;
        }

        public void ReloadScopeHmi()
        {
            Console.WriteLine("[scope] reloaded:");
            foreach (string line in ((ParametersManager.Valorizations.Model.ModelData)scopeModel).Describe())
            {
                Console.WriteLine("  " + line);
            }
        }
    }
}

namespace Tools
{
    public static class Trace
    {
        public enum High { PROTOCOL_SERVICES }

        public static void Error(High category, string message)
        {
            System.Diagnostics.Trace.WriteLine(category + ": " + message);
        }
    }
}
