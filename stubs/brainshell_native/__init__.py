"""Stand-in for the desktop control panel program, which is not part of this project."""
