/*
 * Holds the models for member photo albums and their pictures, plus two business classes that read
 * and write them through DBHelper. Categories are fetched for either of two owner IDs, and
 * pictures are fetched per category. Add inserts one picture and returns the key the database
 * generated for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvreTix.Common;

namespace BDUModel
{
    /// <summary>
    /// 会员相册分类（PicCateg）
    /// </summary>
    public class PicCateg
    {
        public int ID { get; set; }
    }

    /// <summary>
    /// 相册图片（PicTure）
    /// </summary>
    public class PicTure
    {
        public int PicCategID { get; set; }
        public string PicName { get; set; }
        public string PicUrl { get; set; }
        public DateTime PicUpTime { get; set; }
        public int PicSize { get; set; }
    }
}

namespace BDUBLL
{
    using BDUModel;

    public class PicCateg_BLL
    {
        /// <summary>
        /// 会员的相册分类
        /// </summary>
        public IList<PicCateg> GetPicCategList(int userId, int createUserId, string order)
        {
            // A category matches when its UserID equals either argument. Passing the same ID twice
            // yields just that member's categories, sorted by ID.
            return DBHelper.List<PicCateg>("select * from PicCateg where UserID=@p0 or UserID=@p1 order by ID", userId, createUserId);
        }
    }

    public class PicTure_BLL
    {
        public List<PicTure> GetPicTureList(int categId, string order)
        {
            // An unknown category ID gives an empty list, not null.
            return DBHelper.List<PicTure>("select * from PicTure where PicCategID=@p0 order by ID", categId);
        }

        public int Add(PicTure pic)
        {
            // The key "ID" is left out of the column list, so the database assigns it and the
            // RETURNING clause hands it back.
            return DBHelper.Insert("PicTure", pic, "ID");
        }
    }
}
