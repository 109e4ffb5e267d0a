#!/usr/bin/env bash
# Once per machine, idempotent: installs Mono, libgdiplus and gcc from Debian's packages when missing,
# and registers the Office stand-in (stubs/Office) as Office 16.0 in Mono's registry, as Office's setup
# does in Windows' registry.
set -euo pipefail
missing=()
command -v csharp >/dev/null || missing+=(mono-complete)
ls /usr/lib/libgdiplus.so* /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || missing+=(libgdiplus)
command -v gcc >/dev/null || missing+=(gcc)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
office=$(cd "$(dirname "$0")/Office" && pwd)
csharp -e "$(cat <<CS
foreach (string product in new[] { "Word", "Excel", "PowerPoint", "Outlook" })
{
    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\\" + product + @"\InstallRoot"))
    {
        key.SetValue("Path", "$office");
    }
}
Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\FixedFormat").Close();
CS
)"
