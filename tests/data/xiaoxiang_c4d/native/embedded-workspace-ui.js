0.1.40 embedded-workspace-ui.js
