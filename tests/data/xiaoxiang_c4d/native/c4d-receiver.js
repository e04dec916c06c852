0.1.40 c4d-receiver.js
