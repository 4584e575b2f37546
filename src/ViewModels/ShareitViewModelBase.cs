/*
 * Gives view models a property change notification raised on the UI thread and a setter that only
 * reports whether a field changed.
 */
#region using

using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;

using IxmeRix.Data;
using IxmeRix.Helper;
using IxmeRix.Models;
using Shareit.Common.Log;
#endregion

namespace IxmeRix.ViewModels
{
    public class ShareitViewModelBase : ViewModelBase
    {
        protected void CustomRaisePropertyChanged(string propertyName)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    base.RaisePropertyChanged(propertyName);
                });
        }   

        /// <summary>
        /// Returns false and leaves the field alone when equal under the default comparer; raises
        /// no notification itself.
        /// </summary>
        protected bool Set<T>(ref T field, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }

            field = newValue;
            return true;

        }
    }
}
