{
  "notifications": [
    {
      "id": "n-normal-1",
      "type": "notification",
      "timestamp": "2026-01-10T09:00:00Z",
      "title": "Nuevas firmas de amenazas",
      "message": "La base local de firmas del antivirus se ha ampliado.",
      "url": "https://cyritor.com",
      "priority": "normal"
    },
    {
      "id": "n-low-1",
      "type": "notification",
      "timestamp": "2026-01-12T09:00:00Z",
      "title": "Consejo de limpieza",
      "message": "Vacía la papelera de reciclaje una vez al mes.",
      "priority": "low"
    },
    {
      "id": "n-high-1",
      "type": "notification",
      "timestamp": "2026-01-05T09:00:00Z",
      "title": "Actualización importante",
      "message": "CALDEBEX 1.0.1 corrige un fallo en el modo gaming.",
      "url": "https://cyritor.com",
      "priority": "high"
    }
  ]
}
