// Namespaces that ViewModel/AppShellViewModel.cs (which has no using lines) and other files rely on.
global using System.ComponentModel;
global using CommunityToolkit.Maui.Core;
global using CommunityToolkit.Mvvm.ComponentModel;
global using CommunityToolkit.Mvvm.Input;
global using CommunityToolkit.Mvvm.Messaging;
global using Selvaro.Interface;
global using Selvaro.Model.SQL;
global using Selvaro.Resx;
global using Selvaro.Services;
global using Selvaro.Utilities;
global using Selvaro.Views;
