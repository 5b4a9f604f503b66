/*
 * Tests run against the NordaNexTest base's database and services. They cover pinyin short codes
 * and search for goods, adding, editing and deleting categories and rooms, and the refusal to
 * delete a room, product or category still in use.
 */
using System;
using NordaNex.Services;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>Goods, categories and rooms as ProductManagementControl and EditProductWindow handle them.</summary>
    public class GoodsAndRoomsTests : NordaNexTest
    {
        [Fact]
        public void ChineseNameGetsAUniquePinyinShortCode()
        {
            var cola = Product("可口可乐", 0);

            // Each character of 可口可乐 gives its pinyin initial: K, K, K, L.
            Assert.Equal("KKKL", cola.ShortCode);
            // KKKL is already taken by the cola, so a new code for the same name gets a 1
            // appended.
            Assert.Equal("KKKL1", Products.GenerateShortCode("可口可乐"));
            // Full-width punctuation has no initial, so no code is produced.
            Assert.Equal("", Products.GenerateShortCode("！？"));
            // Search by code ignores case: lower-case kkkl finds the product.
            Assert.Equal(cola.Id, Assert.Single(Products.SearchByCodeOrName("kkkl")).Id);
        }

        [Fact]
        public void CategoriesAndRoomsAreAddedEditedAndDeleted()
        {
            var categories = new ProductCategoryService(Db);
            var roomCategories = new RoomCategoryService(Db);
            var snacks = categories.Add("零食", 2, true);
            var vip = roomCategories.Add("豪包", "V", 1);
            var room = Rooms.Add("豪包1", "V01", vip.Id, 50m, 500m);

            categories.Update(snacks.Id, "小吃", 3, false);
            Rooms.Update(room.Id, "豪包一", "V01", vip.Id, 60m, 600m);

            Assert.Equal("小吃", categories.GetById(snacks.Id).Name);
            Assert.False(categories.GetById(snacks.Id).AllowSale);
            Assert.Equal(60m, Rooms.GetById(room.Id).PricePerHalfHour);
            Assert.True(Rooms.IsRoomNumberExists("V01"));

            Assert.True(categories.Delete(snacks.Id));
            Assert.True(Rooms.Delete(room.Id));
            Assert.DoesNotContain(categories.GetAll(), c => c.Id == snacks.Id);
            Assert.DoesNotContain(Rooms.GetAllActive(), r => r.Id == room.Id);
        }

        [Fact]
        public void UsedGoodsAndRoomsCannotBeDeleted()
        {
            var room = AddRoom("401");
            var cola = Product("可乐", 5);
            OpenRoom(room, 0m);

            // The room is open after OpenRoom, so deleting it throws. The product and its category
            // are expected to refuse deletion the same way.
            Assert.Throws<InvalidOperationException>(() => Rooms.Delete(room.Id));
            Assert.Throws<InvalidOperationException>(() => Products.Delete(cola.Id));
            Assert.Throws<InvalidOperationException>(() => new ProductCategoryService(Db).Delete(cola.CategoryId));
        }
    }
}
