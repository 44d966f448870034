// Stand-in for the vendor's installer, served by stubs/vendor-server.py: stubs/vendor-start builds
// it with the served version as its file version. Started, it records its own path, one line, in
// $BRISATRA_OPENED (default /tmp/brisatra-opened.log), like the xdg-open stand-in, and installs
// nothing.
using System;
using System.IO;

static class Installer {
    static void Main() {
        string log = Environment.GetEnvironmentVariable("BRISATRA_OPENED");
        File.AppendAllText(string.IsNullOrEmpty(log) ? "/tmp/brisatra-opened.log" : log, typeof(Installer).Assembly.Location + "\n");
    }
}
