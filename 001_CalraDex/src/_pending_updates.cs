namespace CalraDex { class AppRelease { } } // placeholder: delete when the real class is written
