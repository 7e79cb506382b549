/*
 * Holds one static solid-colour brush, so every part of the window that uses it shares the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace StaffFolio;

public partial class MainWindow : Window
{
    private static readonly Brush FlagBrush = new SolidColorBrush(Color.FromRgb(255, 243, 176));
}
