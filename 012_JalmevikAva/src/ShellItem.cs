/*
 * Holds a shell entry's title and image text plus a target, given as a Type or a Control.
 */
namespace Jalmevik.Ava {

using System;
using Avalonia;
using Avalonia.Controls;

public class ShellItem {
public string Title { get; set; }
public string Image { get; set; }

// execution one of

public Type Type { get; set; }
public Control Control { get; set; }

}//class
}// namespace
