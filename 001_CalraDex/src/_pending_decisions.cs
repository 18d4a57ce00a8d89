namespace CalraDex { class DecisionRow { } } // placeholder: delete when the real class is written
