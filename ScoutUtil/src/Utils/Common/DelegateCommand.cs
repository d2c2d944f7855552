/*
 * ICommand for WPF bindings that forwards Execute and CanExecute to delegates assigned as
 * properties.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;
namespace ScoutUtil.Utils.Common
{
    public class DelegateCommand : ICommand
    {
        public Action<Object> ExecuteAction { get; set; }

       public Func<Object, Boolean> CanExecuteFunc { get; set; }

        public Boolean CanExecute(Object parameter)
        {
            // With no CanExecuteFunc set, the command is always enabled.
            return !(CanExecuteFunc != null) || CanExecuteFunc(parameter);
        }

        /// <summary>
        /// Handlers are discarded, so the event never fires and bound controls are not told when
        /// CanExecuteFunc's answer changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
              
            }
            remove
            {
               
            }
        }

        public void Execute(Object parameter)
        {
            if(ExecuteAction==null){ return; }
            ExecuteAction(parameter);
        }
    }
}
