// Stand-in for the maker's models library (FENVOZO.Models), which can't be had here: only the
// members that PPX160XRaySource uses.
using System;
using System.Windows.Input;

namespace FENVOZO.Models
{
    /// <summary>
    /// A command that the host's toolbar binds and executes.
    /// </summary>
    public interface IUICommand : ICommand
    {
    }

    /// <summary>
    /// Implemented by the host's toggle button.
    /// </summary>
    public interface ICheckable
    {
        bool Checked { get; }
    }

    public interface IHelpTextSupported
    {
        bool InHelpMode { get; set; }
    }

    public class GeneralCommand : IUICommand, IHelpTextSupported
    {
        private Action<object> m_Execute;
        private Func<object, bool> m_CanExecute;

        public GeneralCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            m_Execute = execute;
            m_CanExecute = canExecute;
        }

        private string m_Name;
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        private string m_HelpText;
        public string HelpText
        {
            get { return m_HelpText; }
            set { m_HelpText = value; }
        }

        private string m_DisplayImageUrl;
        public string DisplayImageUrl
        {
            get { return m_DisplayImageUrl; }
            set { m_DisplayImageUrl = value; }
        }

        private bool m_InHelpMode;
        public bool InHelpMode
        {
            get { return m_InHelpMode; }
            set { m_InHelpMode = value; }
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return m_CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            m_Execute(parameter);
        }
    }

    public class CheckableCommand : GeneralCommand
    {
        public CheckableCommand(Action<object> execute, Func<object, bool> canExecute)
            : base(execute, canExecute)
        {
        }
    }
}
