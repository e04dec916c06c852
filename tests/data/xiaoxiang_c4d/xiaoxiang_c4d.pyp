0.1.40 xiaoxiang_c4d.pyp
