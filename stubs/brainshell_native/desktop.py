"""Stand-in for the desktop control panel (`python -m brainshell_native.desktop`).

Opens its tray window and its panel window as files in the user32 stand-in's folder
($USER32_WINDOWS_DIR, default /tmp/user32-windows), prints one line that it runs, and runs until
it is ended (SIGTERM or SIGINT), then removes its two files.
"""
import os
import signal
import sys

WINDOWS = {"tray": ("BrainShellTrayWnd", "BrainShellTray"), "panel": ("", "BrainShell — 控制面板")}


def main():
    folder = os.environ.get("USER32_WINDOWS_DIR") or "/tmp/user32-windows"
    os.makedirs(folder, exist_ok=True)
    paths = []
    for kind, (window_class, title) in WINDOWS.items():
        path = os.path.join(folder, "%d.%s" % (os.getpid(), kind))
        with open(path, "w", encoding="utf-8") as window:
            window.write("%s\t%s\n" % (window_class, title))
        paths.append(path)
    signal.signal(signal.SIGTERM, lambda signum, frame: sys.exit(0))
    try:
        print("desktop panel stand-in runs, pid %d" % os.getpid(), flush=True)
        while True:
            signal.pause()
    except (SystemExit, KeyboardInterrupt):
        pass
    finally:
        for path in paths:
            os.remove(path)


if __name__ == "__main__":
    main()
