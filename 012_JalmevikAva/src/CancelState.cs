namespace Jalmevik.Ava{

// passed to IIIDialog.OnClosing; set Cancel to keep the dialog open
public class CancelState{
public bool Cancel{get; set;}
} // class

} // namespace
