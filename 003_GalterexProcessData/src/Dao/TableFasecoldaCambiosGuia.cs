/*
 * Maps one row of the changes table: key, row group, creation time, processing state, a long run
 * of text values and one bool. TableEntity reads and writes these fields by reflection in the
 * order of Fields, so a new column needs both a field and an enum member with the same name.
 */
using System;

namespace Galterex.Process.Data.Dao
{
    public class TableFasecoldaCambiosGuia : TableEntity<TableFasecoldaCambiosGuia>
    {
        /// <summary>
        /// Member order is column order for inserts, updates and copies; _ID must stay first
        /// because it is treated as the key.
        /// </summary>
        public enum Fields { _ID, _RowGroup, _DCreated, _ProcState, _Field_novedad, _Field_marca, _Field_clase, _Field_codigo, _Field_homoloCodigo, _Field_referenciaUno, _Field_referenciaDos, _Field_referenciaTres, _Field_peso, _Field_servicioId, _Field_servicio, _Field_bcpp, _Field_importadoMostrar, _Field_potencia, _Field_tipoCaja, _Field_cilindraje, _Field_nacionalidad, _Field_capacidadPasajeros, _Field_capacidadCarga, _Field_puertas, _Field_aireAcondicionadoMostrar, _Field_ejes, _Field_estadoId, _Field_combustible, _Field_transmision, _Field_um, _Field_pesoCategoria }

        public int _ID;
        public string _RowGroup;
        /// <summary>
        /// A NULL creation time is read as DateTime.MinValue.
        /// </summary>
        public DateTime _DCreated;
        public int _ProcState;
        /// <summary>
        /// NULL text columns are read as empty strings, not null.
        /// </summary>
        public string _Field_novedad;
        public string _Field_marca;
        public string _Field_clase;
        public string _Field_codigo;
        public string _Field_homoloCodigo;
        public string _Field_referenciaUno;
        public string _Field_referenciaDos;
        public string _Field_referenciaTres;
        public string _Field_peso;
        public string _Field_servicioId;
        public string _Field_servicio;
        public string _Field_bcpp;
        public string _Field_importadoMostrar;
        public string _Field_potencia;
        public string _Field_tipoCaja;
        public string _Field_cilindraje;
        public string _Field_nacionalidad;
        public string _Field_capacidadPasajeros;
        public string _Field_capacidadCarga;
        public string _Field_puertas;
        public string _Field_aireAcondicionadoMostrar;
        public string _Field_ejes;
        public string _Field_estadoId;
        public string _Field_combustible;
        public string _Field_transmision;
        /// <summary>
        /// The only value field that is not text; database values pass through Convert.ChangeType,
        /// and NULL reads as false.
        /// </summary>
        public bool _Field_um;
        public string _Field_pesoCategoria;

        public TableFasecoldaCambiosGuia()
        {
        }
        public TableFasecoldaCambiosGuia(int ID) : base(ID)
        {
        }
        public TableFasecoldaCambiosGuia(TableFasecoldaCambiosGuia e) : base(e)
        {
        }
    }
}
