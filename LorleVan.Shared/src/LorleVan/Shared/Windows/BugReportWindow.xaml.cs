using IxlaZo.Shared;
using LorleVan.Shared.Services;
using LorleVan.Shared.Localization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;

namespace LorleVan.Shared.Windows
{
    public partial class BugReportWindow : Window
    {
        // Maximum file size limits
        private const long MAX_FILE_SIZE = 10 * 1024 * 1024; // 10MB per file
        private const long MAX_TOTAL_SIZE = 25 * 1024 * 1024; // 25MB total
        
        // API client and services
        private readonly IxlaZo.Shared.ApiClient _apiClient;
        private readonly LoggingService _loggingService;
        private readonly bool _isUserLoggedIn;
        
        // Observable collection for file list binding
        private readonly System.Collections.ObjectModel.ObservableCollection<AttachedFile> _attachedFiles;
        
        public BugReportWindow()
        {
            InitializeComponent();
            // Tries to start a session before reading the client; any failure is ignored, and a
            // null client later sends the report anonymously.
            if (IxlaZo.Shared.Global.ApiClient == null)
            {
                try { IxlaZo.Shared.Global.InitializeSession(); }
                catch { /* best-effort */ }
            }
            _apiClient = IxlaZo.Shared.Global.ApiClient;
            _loggingService = new LoggingService();
            // Login state is read once here, so logging in or out while the dialog is open does
            // not change the email panel or how the report is sent.
            _isUserLoggedIn = IxlaZo.Shared.Global.IsLoggedIn;
            _attachedFiles = new System.Collections.ObjectModel.ObservableCollection<AttachedFile>();
            
            // Bind the ListView to the observable collection
            AttachedFilesListView.ItemsSource = _attachedFiles;
            
            // Hide email panel if user is logged in
            EmailPanel.Visibility = _isUserLoggedIn ? Visibility.Collapsed : Visibility.Visible;
        }
        
        // Calculate total size of attached files
        private long GetTotalAttachedSize()
        {
            // Sum of stored sizes taken when each file was attached; later changes on disk are not
            // reflected.
            return _attachedFiles.Sum(f => f.FileSize);
        }

        // Attach file button handler
        private void AttachFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = LocalizationHelper.GetString("BugReport_SelectFileTitle"),
                Filter = LocalizationHelper.GetString("BugReport_AllFilesFilter"),
                Multiselect = true
            };
            
            if (fileDialog.ShowDialog() == true)
            {
                foreach (string filePath in fileDialog.FileNames)
                {
                    try
                    {
                        // FileInfo.Length throws for a missing file; the catch below reports it
                        // and moves on to the next selection.
                        FileInfo fileInfo = new FileInfo(filePath);
                        
                        // Check individual file size limit
                        if (fileInfo.Length > MAX_FILE_SIZE)
                        {
                            MessageBox.Show(
                                LocalizationHelper.GetFormattedString("BugReport_FileTooLarge", Path.GetFileName(filePath)),
                                LocalizationHelper.GetString("BugReport_FileTooLargeTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            // Each rejected file gets its own message box while the rest of the
                            // selection is still processed.
                            continue;
                        }
                        
                        // Check total size limit
                        long currentTotal = GetTotalAttachedSize();
                        // Checked before the duplicate test, so reselecting an already attached
                        // file can raise the total-size warning even though it would have been
                        // skipped.
                        if (currentTotal + fileInfo.Length > MAX_TOTAL_SIZE)
                        {
                            MessageBox.Show(
                                LocalizationHelper.GetString("BugReport_TotalSizeExceeded"),
                                LocalizationHelper.GetString("BugReport_TotalSizeExceededTitle"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            continue;
                        }
                        
                        // Check if file is already attached
                        if (_attachedFiles.Any(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue; // Skip duplicate files
                        }
                        
                        // Add to collection (ObservableCollection will automatically update the ListView)
                        _attachedFiles.Add(new AttachedFile
                        {
                            FileName = Path.GetFileName(filePath),
                            FilePath = filePath,
                            FileSize = fileInfo.Length
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetFormattedString("BugReport_FileProcessingFailed", Path.GetFileName(filePath), ex.Message),
                            LocalizationHelper.GetString("BugReport_ErrorTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
        }

        // Remove file button handler
        private void RemoveFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The Remove button's Tag is bound to FilePath in the item template, so the path
            // identifies which entry to remove.
            if (sender is System.Windows.Controls.Button button && button.Tag is string filePath)
            {
                // Find and remove the item from the collection
                var attachedFile = _attachedFiles.FirstOrDefault(f => f.FilePath == filePath);
                if (attachedFile != null)
                {
                    _attachedFiles.Remove(attachedFile);
                    // ObservableCollection automatically updates the ListView
                }
            }
        }

        // Cancel button handler
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // Submit button handler
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate email if user is not logged in
                if (!_isUserLoggedIn)
                {
                    // Email is only required and checked when the panel is visible, that is, when
                    // the user is not logged in.
                    if (string.IsNullOrWhiteSpace(EmailTextBox.Text))
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetString("BugReport_EmailRequired"),
                            LocalizationHelper.GetString("BugReport_EmailRequiredTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Basic email validation
                    var emailValidator = new EmailAddressAttribute();
                    if (!emailValidator.IsValid(EmailTextBox.Text))
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetString("BugReport_InvalidEmail"),
                            LocalizationHelper.GetString("BugReport_InvalidEmailTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Check if total file size exceeds limit
                if (GetTotalAttachedSize() > MAX_TOTAL_SIZE)
                {
                    MessageBox.Show(
                        LocalizationHelper.GetString("BugReport_TotalSizeExceeded"),
                        LocalizationHelper.GetString("BugReport_TotalSizeExceededTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Disable submit button to prevent multiple submissions
                SubmitButton.IsEnabled = false;
                CancelButton.IsEnabled = false;

                // Get app version
                string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Prepare multipart content
                using (var form = new MultipartFormDataContent())
                {
                    // Add log file
                    string logFilePath = Path.Combine(
                        Path.GetTempPath(),
                        "LorleVanLogs",
                        "AppLog.Log");
                        
                    StreamContent logFileContent = null;
                    string tempLogCopy = null;
                        
                    // The log is optional; a missing file or any copy failure sends the report
                    // without it.
                    if (File.Exists(logFilePath))
                    {
                        try
                        {
                            // Create a temporary copy of the log file
                            tempLogCopy = Path.GetTempFileName();
                            
                            FileInfo logFileInfo = new FileInfo(logFilePath);
                            
                            // If the file is very large, we'll need to trim it to keep most recent entries
                            const long MAX_LOG_SIZE = 20 * 1024 * 1024; // 20MB max
                            
                            // Logs over 20 MB keep only roughly their last 20 MB; smaller ones are
                            // copied whole.
                            if (logFileInfo.Length > MAX_LOG_SIZE)
                            {
                                // Trim the log file - keep the most recent entries
                                TrimLogFile(logFilePath, tempLogCopy, MAX_LOG_SIZE);
                            }
                            else
                            {
                                // File is small enough, just make a copy
                                File.Copy(logFilePath, tempLogCopy, true);
                            }
                            
                            logFileContent = new StreamContent(File.OpenRead(tempLogCopy));
                            // The log and the attachments all use the part name "reportFile", told
                            // apart only by file name.
                            form.Add(logFileContent, "reportFile", "AppLog.Log");
                        }
                        catch (Exception)
                        {
                            // Continue without log file if there's an issue
                        }
                    }

                    // Add description file
                    if (!string.IsNullOrWhiteSpace(UserDescriptionTextBox.Text))
                    {
                        form.Add(new StringContent(UserDescriptionTextBox.Text), "userDescription");
                    }

                    // Add app version
                    form.Add(new StringContent(appVersion), "appVersion");

                    // Add email if user is not logged in
                    if (!_isUserLoggedIn)
                    {
                        form.Add(new StringContent(EmailTextBox.Text), "email");
                    }

                    // Add attached files
                    var fileContents = new List<StreamContent>();
                    foreach (var file in _attachedFiles)
                    {
                        if (File.Exists(file.FilePath))
                        {
                            var fileContent = new StreamContent(File.OpenRead(file.FilePath));
                            // Attachments deleted since they were chosen are silently skipped.
                            form.Add(fileContent, "reportFile", Path.GetFileName(file.FilePath));
                            fileContents.Add(fileContent);
                        }
                    }

                    // Send the request using the global ApiClient if available, otherwise fallback to ApiEndpoints
                    HttpResponseMessage response;
                    
                    // The authenticated client is used only when both a client exists and the user
                    // is logged in; otherwise a fresh HttpClient posts to the public base address.
                    if (_apiClient != null && _isUserLoggedIn)
                    {
                        // Use authenticated API client for logged-in users
                        response = await _apiClient.PostAsync("diagnostics/bug-reports/upload", form);
                    }
                    else
                    {
                        // Use anonymous access for non-logged-in users
                        using (var client = new HttpClient())
                        {
                            client.BaseAddress = new Uri(IxlaZo.Shared.ApiEndpoints.BaseUrl);
                            response = await client.PostAsync("diagnostics/bug-reports/upload", form);
                        }
                    }

                    // Dispose of file content objects
                    if (logFileContent != null)
                        logFileContent.Dispose();
                        
                    foreach (var fileContent in fileContents)
                    {
                        fileContent.Dispose();
                    }
                    
                    // Clean up temporary log file copy
                    if (tempLogCopy != null && File.Exists(tempLogCopy))
                    {
                        // A leftover temp copy is harmless, so deletion failures are ignored.
                        try { File.Delete(tempLogCopy); } catch { /* Ignore cleanup errors */ }
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetString("BugReport_Submitted"),
                            LocalizationHelper.GetString("BugReport_SubmittedTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // DialogResult is set only after the success message, so the caller sees
                        // true only when the server accepted the report.
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            LocalizationHelper.GetString("BugReport_SubmitFailed"),
                            LocalizationHelper.GetString("BugReport_ErrorTitle"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationHelper.GetFormattedString("BugReport_SubmitError", ex.Message),
                    LocalizationHelper.GetString("BugReport_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Re-enable the buttons
                SubmitButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }
        
        // Helper method to trim a log file while keeping most recent entries
        private void TrimLogFile(string sourcePath, string destinationPath, long maxSize)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(sourcePath);
                // How many leading bytes to drop; a 25 MB log with a 20 MB limit skips the first 5
                // MB.
                long bytesToSkip = fileInfo.Length - maxSize;
                
                if (bytesToSkip <= 0)
                {
                    // File is already small enough, just copy it
                    File.Copy(sourcePath, destinationPath, true);
                    return;
                }
                
                // Read source file, skip initial bytes, write rest to destination
                using (FileStream source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                using (StreamReader reader = new StreamReader(source))
                using (StreamWriter writer = new StreamWriter(destination))
                {
                    // Skip to approximately the right amount
                    source.Seek(bytesToSkip, SeekOrigin.Begin);
                    
                    // Read until next complete line to avoid cutting a line in half
                    reader.ReadLine();
                    
                    // Add a header to explain the trimming
                    writer.WriteLine("===== LOG FILE TRIMMED - OLDER ENTRIES REMOVED =====");
                    writer.WriteLine($"===== Original file size: {fileInfo.Length:N0} bytes =====");
                    writer.WriteLine($"===== Trimmed to approximately: {maxSize:N0} bytes =====");
                    writer.WriteLine();
                    
                    // Copy the rest of the file
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.WriteLine(line);
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to direct copy if there's an error during trimming
                try { File.Copy(sourcePath, destinationPath, true); } catch { /* Ignore */ }
            }
        }
    }
}
