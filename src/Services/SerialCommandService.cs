/*
 * Runs a line-based text command protocol over one serial port at 115200 baud, 8N1, with LF line
 * endings. Each send writes one line and polls the input every 25 ms. It collects text until the
 * reply is complete: after a quiet pause for SendCommandAsync, or as soon as the caller's
 * condition holds for SendCommandUntilAsync. Sends are not serialized here, so callers must not
 * overlap them.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxnoRen.Services;

public sealed class SerialCommandService : IDisposable
{
    private SerialPort? _serialPort;

    public bool IsOpen => _serialPort?.IsOpen == true;
    public string? PortName => _serialPort?.PortName;

    public void Open(string portName)
    {
        // Any previous port is closed and disposed first, so reopening or switching ports leaves
        // no handle open.
        Close();

        _serialPort = new SerialPort
        {
            PortName = portName,
            BaudRate = 115_200,
            Parity = Parity.None,
            DataBits = 8,
            StopBits = StopBits.One,
            Handshake = Handshake.None,
            NewLine = "\n",
            ReadTimeout = 500,
            WriteTimeout = 1000,
            DtrEnable = true,
            RtsEnable = false
        };

        _serialPort.Open();
    }

    public void Close()
    {
        if (_serialPort is null)
        {
            return;
        }

        if (_serialPort.IsOpen)
        {
            _serialPort.Close();
        }

        _serialPort.Dispose();
        _serialPort = null;
    }

    public async Task<string> SendCommandAsync(
        string command,
        int quietTimeMs = 250,
        int timeoutMs = 3000,
        CancellationToken cancellationToken = default)
    {
        return await SendCommandInternalAsync(
            command,
            completionCondition: null,
            quietTimeMs,
            timeoutMs,
            cancellationToken);
    }

    public async Task<string> SendCommandUntilAsync(
        string command,
        Func<string, bool> completionCondition,
        int timeoutMs = 10_000,
        CancellationToken cancellationToken = default)
    {
        if (completionCondition is null)
        {
            throw new ArgumentNullException(nameof(completionCondition));
        }

        return await SendCommandInternalAsync(
            command,
            completionCondition,
            quietTimeMs: 0,
            timeoutMs,
            cancellationToken);
    }

    private async Task<string> SendCommandInternalAsync(
        string command,
        Func<string, bool>? completionCondition,
        int quietTimeMs,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        if (_serialPort is null || !_serialPort.IsOpen)
        {
            throw new InvalidOperationException("Der Command-Port ist nicht geöffnet.");
        }

        // Stale input, such as an earlier event line, is dropped so it does not become part of
        // this reply.
        _serialPort.DiscardInBuffer();
        _serialPort.WriteLine(command);

        var result = new StringBuilder();
        var started = DateTime.UtcNow;
        var lastReceive = DateTime.UtcNow;

        // The timeout counts from the write, not from the last received text.
        while ((DateTime.UtcNow - started).TotalMilliseconds < timeoutMs)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var chunk = _serialPort.ReadExisting();

            if (!string.IsNullOrEmpty(chunk))
            {
                result.Append(chunk);
                lastReceive = DateTime.UtcNow;

                var currentResponse = NormalizeResponse(result.ToString());

                // The condition sees the whole normalized reply so far, so it can wait for a
                // closing line such as "END".
                if (completionCondition is not null && completionCondition(currentResponse))
                {
                    return currentResponse;
                }
            }
            else if (
                completionCondition is null &&
                result.Length > 0 &&
                (DateTime.UtcNow - lastReceive).TotalMilliseconds >= quietTimeMs)
            {
                // Quiet-time end: with the default 250 ms, a reply whose last chunk arrived at 400
                // ms ends at the first empty poll from about 650 ms on. A reply that never starts
                // waits out the full timeout.
                break;
            }

            await Task.Delay(25, cancellationToken);
        }

        // On timeout the partial text is returned, so an empty string means no reply, and a reply
        // may be incomplete when the condition never held.
        return NormalizeResponse(result.ToString());
    }

    private static string NormalizeResponse(string response)
    {
        // Line endings become LF and outer whitespace is trimmed, so "OK\r\n" becomes "OK".
        return response
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Trim();
    }

    public static string[] GetAvailablePorts()
    {
        var ports = SerialPort.GetPortNames();
        // Ordinal order ignoring case, so COM10 comes before COM2.
        Array.Sort(ports, StringComparer.OrdinalIgnoreCase);

        return ports;
    }

    public void Dispose()
    {
        Close();
    }
}
