/*
 * Counts down once per second on a System.Timers.Timer. Start reports Seconds through Ticked, and
 * each elapsed second lowers the remainder and reports it. At zero the timer stops and Reached is
 * raised instead of Ticked, so Seconds 3 gives Ticked(3), Ticked(2), Ticked(1), Reached.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Jalmevik.Forest.Controls
{
    public class CountDown
    {
        /// <summary>
        /// 每次倒计时的秒数
        /// </summary>
        public int Seconds { get; set; }

        public event Action<int> Ticked;
        public event Action Reached;

        private readonly Timer _timer = new Timer();
        int _remain = 0;

        public CountDown()
        {
            _timer.Interval = 1000;
            _timer.Elapsed += _timer_Elapsed;
        }
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks are ignored once the count is at zero, so Start with Seconds 0 reports
            // Ticked(0) and never raises Reached.
            if (_remain == 0) return;
            _remain--;
            if (_remain == 0)
            {
                _timer.Stop();
                Reached?.Invoke();
            }
            else
            {
                Ticked?.Invoke(_remain);
            }
        }
        public void Start()
        {
            _remain = Seconds;
            Ticked?.Invoke(_remain);
            _timer.Start();
        }
        public void Reset()
        {
            Stop();
            Start();
        }
        public void Stop()
        {
            _timer.Stop();
        }
    }
}
