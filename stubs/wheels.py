"""Stand-in for the desktop panel's packages: `python3 wheels.py DIR` writes three py3-none-any
wheels into DIR, at the launcher's minimum versions, each holding only what the launcher imports."""
import base64
import hashlib
import os
import sys
import zipfile

SENTINEL = '''
class sentinel:
    """A unique named marker: every instance is only equal to itself."""

    def __init__(self, name):
        self._name = name

    def __repr__(self):
        return self._name
'''

PACKAGES = [
    ("pywebview", "5.0", "webview.py", ""),
    ("pydantic-settings", "2.0", "pydantic_settings.py", ""),
    ("typing-extensions", "4.16.0", "typing_extensions.py", SENTINEL),
]


def record_line(path, data):
    digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
    return "%s,sha256=%s,%d\n" % (path, digest, len(data))


def write_wheel(folder, name, version, module, source):
    stem = "%s-%s" % (name.replace("-", "_"), version)
    info = stem + ".dist-info/"
    files = {
        module: source,
        info + "METADATA": "Metadata-Version: 2.1\nName: %s\nVersion: %s\n" % (name, version),
        info + "WHEEL": "Wheel-Version: 1.0\nGenerator: wheels.py\nRoot-Is-Purelib: true\nTag: py3-none-any\n",
    }
    record = "".join(record_line(path, text.encode()) for path, text in files.items())
    files[info + "RECORD"] = record + info + "RECORD,,\n"
    with zipfile.ZipFile(os.path.join(folder, stem + "-py3-none-any.whl"), "w") as wheel:
        for path, text in files.items():
            wheel.writestr(path, text)


if __name__ == "__main__":
    os.makedirs(sys.argv[1], exist_ok=True)
    for package in PACKAGES:
        write_wheel(sys.argv[1], *package)
