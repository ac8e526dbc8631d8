/*
 * Receives CLI commands for the app through two channels and turns them into ReceiveCommand
 * events. Start writes a batch script into a Bin folder and puts that folder on the user's PATH.
 * It then runs a background loop that accepts one pipe client at a time and passes the line each
 * client sends to HandleCommand. TxtCommandReceive separately polls a text file once a second,
 * strips console editing from its contents, prefixes the app name and feeds the result to the same
 * HandleCommand. Both paths depend on _appName and _pipeName, which only Start sets, so Start must
 * run before TxtCommandReceive or file commands fail the app-name check.
 */
using Telsavex.Core.Constants;
using Telsavex.Core.Models;
using Telsavex.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Telsavex.Core.Services
{
    /// <summary>
    /// CLI 명령 수신용 Named Pipe 서버
    /// </summary>
    public class CommandPipeServer
    {
        /// <summary>
        /// CLI 명령 수신 이벤트
        /// </summary>
        public event EventHandler<CommandModel>? ReceiveCommand;

        private string _pipeName = string.Empty;
        private string _appName = string.Empty;
        private string _commandPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key", "Command.txt");

        /// <summary>
        /// Pipe 서버 시작
        /// </summary>
        public void Start(string pipeName, string appName)
        {
            // Both fields must be set before SetupToolsAndPath runs, because it writes them into
            // the batch script.
            _pipeName = pipeName;
            _appName = appName;

            // CLI 도구 설정
            SetupToolsAndPath();

            // 파이프 서버 시작
            Task.Run(async () =>
            {
                // An exception caught by this outer handler, such as a failure to create the pipe,
                // is logged and ends the accept loop, so the pipe stops taking commands.
                try
                {
                    // 현재 사용자만 파이프에 연결할 수 있도록 파이프 보안 설정
                    SecurityIdentifier currentUser;
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        currentUser = identity.User;
                    }

                    // Only the current user's SID gets an allow rule, so other accounts are
                    // refused access to the pipe.
                    var pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        currentUser,
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));

                    while (true)
                    {
                        // A fresh single-instance, inbound, message-mode pipe is created for each
                        // client and disposed after it, so clients are served strictly one after
                        // another.
                        using (var server = new NamedPipeServerStream(
                            _pipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous,
                            0,
                            0,
                            pipeSecurity))
                        {
                            await server.WaitForConnectionAsync();

                            using (var reader = new StreamReader(server))
                            {
                                // Only the first line of each connection is read, and anything
                                // after it is discarded when the pipe is disposed.
                                string? message = await reader.ReadLineAsync();
                                if (!string.IsNullOrWhiteSpace(message))
                                {
                                    // Handler failures are caught here so that one bad command is
                                    // logged without ending the accept loop.
                                    try
                                    {
                                        HandleCommand(message);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogManager.Instance.Log($"HandleCommand Error {ex.Message}");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log($"CommandPipeServer Start Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// CLI 명령 파싱 - 마지막 단어를 프로토콜로 처리
        /// </summary>
        private void HandleCommand(string fullCommand)
        {
            if (string.IsNullOrWhiteSpace(fullCommand))
            {
                LogManager.Instance.Log("Empty command");
                return;
            }

            // For example, "TelsavexCli sub1 connect P" splits into [TelsavexCli, sub1, connect,
            // P], and parts[0] must match _appName, ignoring case.
            var parts = SplitCommandLine(fullCommand);

            // 최소: "TelsavexCli connect"
            if (parts.Count < 2 || !parts[0].Equals(_appName, StringComparison.OrdinalIgnoreCase))
            {
                LogManager.Instance.Log("Invalid command");
                return;
            }

            // The action is lower-cased for matching; a subscription ID is taken from parts[1] as
            // typed.
            var action = parts[1].ToLower();
            // args holds every token after the action, so "TelsavexCli connect P" gives [P].
            var args = parts.Count > 2 ? parts.Skip(2).ToArray() : Array.Empty<string>();

            // EMPTY stays when no protocol token is given or Enum.TryParse rejects it, so connect
            // still raises the event without a protocol.
            var protocol = VPNProtocol.EMPTY;
            var model = new CommandModel();

            switch (action)
            {
                case "connect":
                    model.Cmd = action;
                    if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
                    {
                        if (Enum.TryParse(args[0], true, out VPNProtocol protocolItem))
                            protocol = protocolItem;
                    }
                    model.Protocol = protocol;
                    ReceiveCommand?.Invoke(this, model);
                    break;

                case "disconnect":
                    model.Cmd = action;
                    ReceiveCommand?.Invoke(this, model);
                    break;

                // Any other second word is read as a subscription ID, so [TelsavexCli, sub1,
                // connect, P] gives args of [connect, P].
                default:
                    // 서비스 ID 형식: TelsavexCli [service_id] connect [protocol]
                    if (args.Length > 1 && args[0].Equals("connect", StringComparison.OrdinalIgnoreCase))
                    {
                        // Because args.Length > 1 is required, the protocol token is mandatory
                        // here and "TelsavexCli sub1 connect" alone raises no event. Cmd keeps the
                        // case as typed, unlike the lowercased action in the branches above.
                        model.Cmd = args[0];
                        model.SubId = parts[1];
                        if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[1]))
                        {
                            if (Enum.TryParse(args[1], true, out VPNProtocol protocolItem))
                                protocol = protocolItem;
                        }
                        model.Protocol = protocol;
                        ReceiveCommand?.Invoke(this, model);
                    }
                    // Commands that match neither form fall through here without an event or a log
                    // entry.
                    break;
            }
        }

        /// <summary>
        /// 따옴표 고려하며 CLI 인자 분해
        /// </summary>
        private static List<string> SplitCommandLine(string commandLine)
        {
            var args = new List<string>();
            // Quote characters only toggle this flag and are dropped, so a "b c" d yields [a, b c,
            // d], and an unclosed quote keeps the rest of the line in one token.
            bool inQuotes = false;
            StringBuilder current = new StringBuilder();

            foreach (char c in commandLine)
            {
                if (c == '"')
                    inQuotes = !inQuotes;
                else if (char.IsWhiteSpace(c) && !inQuotes)
                {
                    // Runs of whitespace produce no empty tokens, and an empty quoted pair yields
                    // nothing either.
                    if (current.Length > 0)
                    {
                        args.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                    current.Append(c);
            }

            // Flushes the last token, which has no trailing whitespace to end it.
            if (current.Length > 0)
                args.Add(current.ToString());

            return args;
        }

        /// <summary>
        /// CLI 명령어 배치 파일 설정 및 Path에 검색경로 추가
        /// </summary>
        private void SetupToolsAndPath()
        {
            try
            {
                string exeDirectory = AppDomain.CurrentDomain.BaseDirectory;
                string toolsFolder = Path.Combine(exeDirectory, "Bin");
                // The script is named after the app, so once Bin is on PATH, typing the app name
                // in a new console resolves to it.
                string batchFilePath = Path.Combine(toolsFolder, _appName + ".bat");

                if (!Directory.Exists(toolsFolder))
                    Directory.CreateDirectory(toolsFolder);

                // The script joins its arguments into one line and prefixes the app name, so the
                // pipe always receives "appName args..." as HandleCommand expects; it gives up after
                // 5 s when no listener is running.
                string command = $"@echo off\r\n" +
                    "powershell -NoProfile -Command \"" +
                    "$argsText = ''; " +
                    "foreach ($a in '%*'.Split(' ')) { $argsText += ('{0} ' -f $a) }; " +
                    "$argsText = $argsText.Trim(); " +
                    $"$pipe = New-Object System.IO.Pipes.NamedPipeClientStream('.', '{_pipeName}', [System.IO.Pipes.PipeDirection]::Out); " +
                    "$pipe.Connect(5000); " +
                    "$writer = New-Object System.IO.StreamWriter($pipe); " +
                    $"$writer.WriteLine('{_appName} ' + $argsText); " +
                    "$writer.Flush(); " +
                    "$pipe.Dispose()\"";

                // The file is rewritten on every Start, so it carries the current pipe and app
                // names. cmd substitutes %* with the typed arguments before PowerShell runs.
                File.WriteAllText(batchFilePath, command);
                AddToolsFolderToPath(toolsFolder);
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"SetupToolsAndPath Error {ex.Message}");
            }
        }

        private static void AddToolsFolderToPath(string toolsFolder)
        {
            try
            {
                // Only the user-level PATH is read and written, and the running process's own PATH
                // is left unchanged.
                string? currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
                // When there is no user PATH yet, the folder becomes the whole value.
                if (string.IsNullOrEmpty(currentPath))
                    Environment.SetEnvironmentVariable("PATH", toolsFolder, EnvironmentVariableTarget.User);
                else
                {
                    // Empty entries are dropped and any existing copy of toolsFolder is removed,
                    // ignoring case, before it is appended. Repeated starts therefore leave a
                    // single entry at the end, so "X;;Bin" becomes "X;Bin".
                    var paths = currentPath.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    paths = paths.Where(p => !p.Equals(toolsFolder, StringComparison.OrdinalIgnoreCase)).ToArray();
                    string newPath = string.Join(";", paths.Append(toolsFolder));
                    Environment.SetEnvironmentVariable("PATH", newPath, EnvironmentVariableTarget.User);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log($"AddToolsFolderToPath Error {ex.Message}");
            }
        }

        /// <summary>
        /// 파일(txt) 명령 수신 파일 초기화
        /// </summary>
        public void TxtCommandReceive()
        {
            try
            {
                // A file left over from before launch is deleted so that an old command is not
                // executed at startup.
                if (File.Exists(_commandPath))
                    File.Delete(_commandPath);

                var thread = new Thread(() =>
                {
                    while (true)
                    {
                        TxtServer();
                        Thread.Sleep(1000);
                    }
                });

                // As a background thread, the poller does not keep the process alive at exit.
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
            }
        }

        /// <summary>
        /// 파일(txt) 명령 수신 처리
        /// </summary>
        private void TxtServer()
        {
            var command = string.Empty;
            try
            {
                // The file is deleted as soon as it is read, so each command is handled only once.
                if (File.Exists(_commandPath))
                {
                    command = File.ReadAllText(_commandPath);
                    File.Delete(_commandPath);
                }
                else
                    return;

                if (string.IsNullOrEmpty(command))
                    return;

                command = ProcessBackspacesAndEscapeSequences(command);
                // The file carries only the arguments, so the app name is prefixed to pass
                // HandleCommand's first-word check. With _appName TelsavexCli, "connect P" becomes
                // "TelsavexCli connect P".
                HandleCommand(_appName + " " + command);
            }
            catch (Exception ex)
            {
                // Deleting in the catch stops one unreadable file from failing again on every
                // poll. A file still held open by its writer cannot be deleted yet and is read
                // again on a later poll.
                try { File.Delete(_commandPath); }
                catch (Exception deleteEx) { LogManager.Instance.Log($"Error in txtServer: {deleteEx.Message}"); }
                LogManager.Instance.Log($"Error in txtServer: {ex.Message}");
            }
        }

        /// <summary>
        /// ex)vpncli connect 와 같이 cmd가 입력되는 경우 마지막 문자는 'Enter'이므로 제거
        /// </summary>
        private string ProcessBackspacesAndEscapeSequences(string message)
        {
            var result = new StringBuilder();
            try
            {
                // Removes ANSI escape sequences of the form ESC [ digits/semicolons letter, such
                // as ESC[A or ESC[2K.
                message = Regex.Replace(message, "\x1b\\[[0-9;]*[~A-Za-z]", "");

                foreach (char c in message)
                {
                    // Each backspace erases the last kept character, replaying console edits, so
                    // "conx\bnect" becomes "connect". A backspace with nothing kept before it does
                    // nothing.
                    if (c == '\x08') // Backspace
                    {
                        if (result.Length > 0)
                            result.Length--;
                    }
                    else result.Append(c);
                }
            }
            catch (Exception ex)
            {
                LogManager.Instance.Log(ex.Message);
            }
            // Trim drops the trailing Enter (CR/LF). After an exception, the text built so far is
            // still returned.
            return result.ToString().Trim();
        }
    }
}
