/*
 * Holds a value for data binding and throttles its change notifications through a dispatcher
 * timer. The first change is published at once; each later one is stored as pending and restarts
 * the timer, so it is published only when the interval passes with no newer SetValue call. Tick
 * runs on the current application's dispatcher, so the sink must be created while
 * Application.Current exists.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace MediaController.MediaRenderer
{
    public class ModeratedPropertySink<T> : INotifyPropertyChanged
        where T : IComparable
    {
        T _value;
        T _newValue;

        int _interval;

        System.Windows.Threading.DispatcherTimer _timer;

        bool fFirstValueChange = true;

        public ModeratedPropertySink(int interval)
        {
            _interval = interval;

            _timer =
                new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    System.Windows.Application.Current.Dispatcher );

            _timer.Interval = TimeSpan.FromMilliseconds( interval );
            _timer.Tick += new EventHandler( _timer_Tick );
        }

        void _timer_Tick( object sender, EventArgs e )
        {
            _timer.Stop();

            // If the pending value went back to the shown one, no event is raised.
            if( false == Equals( _value, _newValue ) )
            {
                _value = _newValue;

                PropertyChanged( this, new PropertyChangedEventArgs( "Value" ) );
            }
        }

        public T Value
        {
            get { return _value; }
        }

        public void SetValue( T val )
        {
            // _newValue holds the last value set, published or pending; a null value is compared
            // without calling a method on it.
            if ((val == null && _value == null) || Equals(val, _newValue))
            {
                return;
            }

            if (fFirstValueChange)
            {
                this.fFirstValueChange = false;

                _value = _newValue = val;

                // Updates UI immediately at the very first time.
                PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
            else
            {
                _newValue = val;

                // After the first change, with interval 500, SetValue(2) then SetValue(3) 200 ms
                // apart publishes only 3, 500 ms after the last call.
                _timer.Stop();
                _timer.Start();
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion
    }
}
