/*
 * A one-second countdown: Start loads Seconds and raises Ticked with that full count, then each
 * timer tick decrements it and either raises Ticked with what is left or, at zero, stops and
 * raises Reached. Reset restarts from Seconds.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Touch.Controls;

public class CountDown
{
    public int Seconds { get; set; } = 0;

    public event Action<int> Ticked;
    public event Action Reached;

    readonly Timer _timer = new Timer();

    int _remain = 0;

    public CountDown()
    {
        _timer.Interval = 1000;
        _timer.Elapsed += _timer_Elapsed;
    }

    void _timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (_remain == 0) return;
        _remain--;
        // For Seconds 3 this gives Ticked 3, 2, 1 and then Reached.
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
