0.1.40 viewport_bridge.py
