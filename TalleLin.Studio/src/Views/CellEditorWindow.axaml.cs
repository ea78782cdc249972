/*
 * Keeps an image preview in sync with the cell editor view model's ImageBytes. On each data
 * context change, the window moves its PropertyChanged subscription to the new model and redraws
 * the preview. Any bitmap held by the preview is disposed before it is replaced and when the
 * window closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using TalleLin.Studio.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using Strings = TalleLin.Studio.Resources.Strings;

namespace TalleLin.Studio.Views
{
    /// <summary>Диалоговое окно просмотра и редактирования значения ячейки.</summary>
    public sealed partial class CellEditorWindow : Window
    {
        private CellEditorViewModel? _viewModel;

        /// <summary>Создает окно редактора значения ячейки.</summary>
        public CellEditorWindow()
        {
            InitializeComponent();
            WindowFit.FitToScreen(this);
            DataContextChanged += (_, _) =>
            {
                if (_viewModel is not null)
                {
                    _viewModel.PropertyChanged -= OnViewModelChanged;
                }
                _viewModel = DataContext as CellEditorViewModel;
                if (_viewModel is not null)
                {
                    _viewModel.CloseRequested += (_, _) => Close();
                    _viewModel.PropertyChanged += OnViewModelChanged;
                    ShowImage();
                }
            };
            // Releases the last decoded bitmap, since ShowImage disposes only the one it replaces.
            Closed += (_, _) => (Preview.Source as System.IDisposable)?.Dispose();
        }

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CellEditorViewModel.ImageBytes))
            {
                ShowImage();
            }
        }

        private void ShowImage()
        {
            (Preview.Source as System.IDisposable)?.Dispose();
            Preview.Source = null;
            // Null bytes leave the preview cleared with no error.
            var bytes = _viewModel?.ImageBytes;
            if (bytes is null)
            {
                return;
            }
            try
            {
                using var stream = new MemoryStream(bytes);
                Preview.Source = new Bitmap(stream);
            }
            catch (System.Exception ex) when (ex is System.ArgumentException or System.InvalidOperationException
                or System.NotSupportedException or System.IO.IOException)
            {
                // Bytes that cannot be decoded leave the preview empty and set the view model's
                // Error text instead of throwing; the view model is non-null here because the
                // bytes came from it.
                _viewModel!.Error = Strings.CellNotImage;
            }
        }

        private void OnClose(object? sender, RoutedEventArgs e) => Close();
    }
}
