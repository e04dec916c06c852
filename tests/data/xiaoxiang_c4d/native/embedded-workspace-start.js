0.1.40 embedded-workspace-start.js
