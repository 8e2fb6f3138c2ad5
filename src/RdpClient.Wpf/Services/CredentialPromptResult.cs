using System.Windows;
using System.Windows.Controls;
using RdpClient.Core.Security;

namespace RdpClient.Wpf.Services;

/// <summary>A login entered at a prompt, plus whether to save it.</summary>
public sealed record CredentialPromptResult(string UserName, string Password, bool Save);
